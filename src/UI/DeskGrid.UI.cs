/*
 * HRow places its visible children left to right in child-index order and centres each one
 * vertically. Fixed controls keep their own width, and fill controls split whatever width is left
 * over equally. The Ribbon classes form a tab → group → item tree, built through chained calls
 * that return the group or tab.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace DeskGrid.UI{
// 水平操作列：控件按添加顺序靠左排列，固定宽度；有 fill 的吃掉剩余宽度。
// 不用 WinForms 的 Dock——Dock 顺序取决于 z-order，设计器/contains 回填会打乱。
public class HRow:Panel{
 public int Gap{get;set;}=6;
 readonly HashSet<Control> mFill=new HashSet<Control>();
 public HRow(){DoubleBuffered=true;}
 public T Add<T>(T c,bool fill=false) where T:Control{Controls.Add(c);if(fill)mFill.Add(c);PerformLayout();return c;}
 IEnumerable<Control> Ordered()=>Controls.Cast<Control>().OrderBy(c=>Controls.GetChildIndex(c)).Where(c=>c.Visible);
 static Size SizeOf(Control c){
  // Single-line TextBox and ComboBox keep their set width but take PreferredHeight.
  switch(c){case TextBox t when !t.Multiline:return new Size(t.Width,t.PreferredHeight);case ComboBox d:return new Size(d.Width,d.PreferredHeight);}
  return c.AutoSize?c.GetPreferredSize(Size.Empty):c.Size;
 }
 public override Size GetPreferredSize(Size proposed){
  var all=Ordered().ToList();
  // Example: visible widths 80 and 120 with Gap 6 and no padding give a width of 206.
  int h=all.Count==0?0:all.Max(c=>SizeOf(c).Height), w=all.Sum(c=>SizeOf(c).Width)+Math.Max(0,all.Count-1)*Gap+Padding.Horizontal;
  return new Size(proposed.Width>0?proposed.Width:w,h+Padding.Vertical);
 }
 protected override void OnLayout(LayoutEventArgs e){
  var all=Ordered().ToList(); int h=ClientSize.Height-Padding.Vertical;
  // Every gap between visible controls is counted here, including gaps next to fill controls.
  int fixedW=all.Where(c=>!mFill.Contains(c)).Sum(c=>SizeOf(c).Width)+Math.Max(0,all.Count-1)*Gap;
  // Example: client width 500 minus fixedW 206, shared by two fill controls, gives 147 each.
  // Integer division drops any remainder, and Max(1, …) guards against dividing by zero when there
  // are no fill controls.
  int fillW=Math.Max(0,ClientSize.Width-Padding.Horizontal-fixedW)/Math.Max(1,all.Count(mFill.Contains));
  int x=Padding.Left;
  foreach(var c in all){
   // Height is capped at the client height, so a tall control shrinks rather than overflowing.
   var ps=SizeOf(c); int w=mFill.Contains(c)?fillW:ps.Width, hh=Math.Min(ps.Height,h);
   c.SetBounds(x,Padding.Top+(h-hh)/2,w,hh); x+=w+Gap;
  }
 }
 /// <summary>
 /// A resize triggers a new layout, so fill widths follow the panel's width.
 /// </summary>
 protected override void OnClientSizeChanged(EventArgs e){base.OnClientSizeChanged(e);PerformLayout();}
}

// Ribbon 模型：页签 → 分组 → 大/小按钮（含下拉菜单按钮）。
public class RibbonItem{public string Text,Icon;public bool Large;public string Tooltip;public Action Click;public Func<bool> IsEnabled;public Func<bool> IsChecked;public Action<ContextMenuStrip> DropDown;
 /// <summary>
 /// With no delegate set, an item is enabled and unchecked.
 /// </summary>
 internal Rectangle Bounds;public bool Enabled=>IsEnabled?.Invoke()??true; public bool Checked=>IsChecked?.Invoke()??false;}
public class RibbonGroup{public string Text;internal Rectangle Bounds; public List<RibbonItem> Items=new List<RibbonItem>();
 public RibbonGroup(string text){Text=text;}
 public RibbonGroup Large(string text,string icon,Action click,string tip=null,Func<bool> enabled=null,Func<bool> isChecked=null){Items.Add(new RibbonItem{Text=text,Icon=icon,Large=true,Click=click,Tooltip=tip,IsEnabled=enabled,IsChecked=isChecked});return this;}
 public RibbonGroup Small(string text,string icon,Action click,string tip=null,Func<bool> enabled=null,Func<bool> isChecked=null){Items.Add(new RibbonItem{Text=text,Icon=icon,Large=false,Click=click,Tooltip=tip,IsEnabled=enabled,IsChecked=isChecked});return this;}
 /// <summary>
 /// The menu callback goes into DropDown, and Click stays null.
 /// </summary>
 public RibbonGroup LargeMenu(string text,string icon,Action<ContextMenuStrip> fill,string tip=null,Func<bool> enabled=null){Items.Add(new RibbonItem{Text=text,Icon=icon,Large=true,DropDown=fill,Tooltip=tip,IsEnabled=enabled});return this;}
}
public class RibbonTab{public string Text;internal Rectangle Header; public List<RibbonGroup> Groups=new List<RibbonGroup>();
 public RibbonTab(string text){Text=text;}
 public RibbonGroup Group(string text){var g=new RibbonGroup(text);Groups.Add(g);return g;}
}
}
