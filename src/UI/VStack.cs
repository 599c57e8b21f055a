/*
 * Lays out child controls top to bottom at full width inside a padded panel. Each Add registers a
 * child, treats its bottom margin as the gap below it, notes whether it is a fill child, and lays
 * out again. OnLayout measures each visible non-fill child through HeightFor and splits the
 * remaining height evenly among the fill children. GetPreferredSize reports the total height with
 * fill children at their minimum, which is how nested stacks get measured through HeightFor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DeskGrid.UI {
    // Vertical stack of child controls (WinForms has no vertical StackPanel):
    //  - every visible child gets the full width and its preferred height at that width
    //  - labels with AutoSize=false are word-wrapped to the width
    //  - controls added with <c>fill</c>=true share whatever height is left over (for lists/boxes)
    public class VStack : Panel {
        /// <summary>
        /// Children added with fill = true; both GetPreferredSize and OnLayout check this set.
        /// </summary>
        readonly HashSet<Control> mFill = new HashSet<Control>();

        public VStack() { DoubleBuffered = true; }

        // Returns the control so the call can be chained.
        public T Add<T>(T c, int gapBelow = 6, bool fill = false) where T : Control {
            // Any earlier Margin is replaced, and only its Bottom is read by the layout.
            c.Margin = new Padding(0, 0, 0, gapBelow);
            Controls.Add(c);
            if (fill) mFill.Add(c);
            PerformLayout();
            return c;
        }

        // Preferred height of one non-fill child at a given width.
        internal static int HeightFor(Control c, int width) {
            var tb = c as TextBox;
            // A multiline box keeps its own height, or its MinimumSize height if that is larger; a
            // single-line box takes its preferred height.
            if (tb != null) return tb.Multiline ? Math.Max(tb.Height, tb.MinimumSize.Height) : tb.PreferredHeight;
            var combo = c as ComboBox;
            if (combo != null) return combo.PreferredHeight;
            var lbl = c as Label;
            if (lbl != null && !lbl.AutoSize) {
                if (string.IsNullOrEmpty(lbl.Text)) return lbl.Font.Height;
                // Measured with word wrap at the available width (at least 10 px), plus 2 px;
                // NoPrefix keeps an & literal.
                return TextRenderer.MeasureText(lbl.Text, lbl.Font,
                    new Size(Math.Max(10, width), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + 2;
            }
            var row = c as HRow;
            if (row != null) return row.GetPreferredSize(new Size(width, 0)).Height;
            var stack = c as VStack;
            if (stack != null) return stack.GetPreferredSize(new Size(width, 0)).Height;
            // Other AutoSize controls are asked for their size at this width; everything else
            // keeps its current Height.
            if (c.AutoSize) return c.GetPreferredSize(new Size(width, 0)).Height;
            return c.Height;
        }

        IEnumerable<Control> Ordered() {
            // Hidden children take no space, and the child index decides the vertical order.
            return Controls.Cast<Control>().OrderBy(c => Controls.GetChildIndex(c)).Where(c => c.Visible);
        }

        public override Size GetPreferredSize(Size proposed) {
            int w = (proposed.Width > 0 ? proposed.Width : Width) - Padding.Horizontal;
            int h = Padding.Vertical;
            foreach (var c in Ordered())
                h += (mFill.Contains(c) ? c.MinimumSize.Height : HeightFor(c, w)) + c.Margin.Bottom;
            return new Size(proposed.Width > 0 ? proposed.Width : Width, h);
        }

        protected override void OnLayout(LayoutEventArgs e) {
            int w = ClientSize.Width - Padding.Horizontal;
            var kids = Ordered().ToList();
            int fixedH = kids.Where(c => !mFill.Contains(c)).Sum(c => HeightFor(c, w) + c.Margin.Bottom)
                       + kids.Where(c => mFill.Contains(c)).Sum(c => c.Margin.Bottom);
            int spare = Math.Max(0, ClientSize.Height - Padding.Vertical - fixedH);
            // Kept at least 1 so the division below is valid when there are no fill children.
            int fills = Math.Max(1, kids.Count(c => mFill.Contains(c)));
            int y = Padding.Top;
            foreach (var c in kids) {
                // Example: client height 300, no padding, fixed heights plus all margins 132, two
                // fill children. Then spare is 168 and each fill child gets 84, unless its
                // MinimumSize is larger. With no spare height, fill children get their MinimumSize
                // and can run past the bottom.
                int h = mFill.Contains(c) ? Math.Max(c.MinimumSize.Height, spare / fills) : HeightFor(c, w);
                c.SetBounds(Padding.Left, y, w, h);
                y += h + c.Margin.Bottom;
            }
        }

        /// <summary>
        /// Lays out again on every client size change.
        /// </summary>
        protected override void OnClientSizeChanged(EventArgs e) { base.OnClientSizeChanged(e); PerformLayout(); }
    }
}
