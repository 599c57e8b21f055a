/*
 * Asks for one line of text: a prompt label sits over a prefilled box with a tooltip, shown
 * centred and above other windows, and callers read the entry back through Value.
 */
using System;
using System.Windows.Forms;
using DeskGrid.UI;

namespace DeskGrid
{
    internal class TextPrompt : DialogBase
    {
        public readonly TextBox Box;
        /// <summary>
        /// Trimmed, so input of only spaces reads as an empty string.
        /// </summary>
        public string Value { get { return Box.Text.Trim(); } }

        public TextPrompt(string title, string prompt, string value, string tip)
            : base(title, 380, 120, true, "OK")
        {
            AddLabel(prompt, 12, 10, 356);
            Box = AddText(value, 12, 38, 356);
            new ToolTip { AutoPopDelay = 20000 }.SetToolTip(Box, tip);
            ActiveControl = Box;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }
    }
}
