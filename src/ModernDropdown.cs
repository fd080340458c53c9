/*
 * A selector that shows one string from a list and opens a popup menu of all the strings when
 * clicked. SetItems replaces the list and chooses the selection. Picking a menu entry stores its
 * index, repaints and raises SelectedIndexChanged. OnPaint draws a rounded field with a printer
 * icon, then the selected text or the placeholder, then a chevron.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    public class ModernDropdown : ModernControl
    {
        private readonly List<string> _items = new List<string>();
        /// <summary>
        /// A value of -1 means nothing is selected, and OnPaint then shows the placeholder in muted
        /// ink.
        /// </summary>
        private int _selectedIndex = -1;
        private bool _hover;
        private string _placeholder;
        public event EventHandler SelectedIndexChanged;

        public string SelectedItem
        {
            get
            {
                // Returns an empty string instead of throwing when nothing is selected.
                if (_selectedIndex < 0 || _selectedIndex >= _items.Count) return "";
                return _items[_selectedIndex];
            }
        }

        public ModernDropdown(string placeholder)
        {
            _placeholder = placeholder;
            Size = Dpi.Size(320, 42);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Matching is case-insensitive and stops at the first hit, so with items "A4" and "a4" and
        /// selected "a4", index 0 is chosen. If nothing matches, or selected is null or empty, the
        /// first item is selected, so the index stays -1 only for an empty list.
        /// SelectedIndexChanged is not raised here.
        /// </summary>
        public void SetItems(IEnumerable<string> items, string selected)
        {
            _items.Clear();
            foreach (string it in items) _items.Add(it);
            _selectedIndex = -1;
            if (!string.IsNullOrEmpty(selected))
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    if (string.Equals(_items[i], selected, StringComparison.OrdinalIgnoreCase))
                    {
                        _selectedIndex = i;
                        break;
                    }
                }
            }
            if (_selectedIndex < 0 && _items.Count > 0) _selectedIndex = 0;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (_items.Count == 0) return;
            Font menuFont = Dpi.Font(13f);
            Font boldFont = Dpi.Font(13f, FontStyle.Bold);
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Font = menuFont;
            menu.ShowImageMargin = false;
            menu.BackColor = Color.White;
            for (int i = 0; i < _items.Count; i++)
            {
                // This copy of the loop variable gives each click handler its own index instead of
                // the shared loop counter.
                int idx = i;
                ToolStripMenuItem item = new ToolStripMenuItem(_items[i]);
                // The bold font marks the current selection in the menu.
                if (idx == _selectedIndex) item.Font = boldFont;
                item.Click += delegate
                {
                    _selectedIndex = idx;
                    Invalidate();
                    if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
                };
                menu.Items.Add(item);
            }
            // Each click builds a new menu, so it is released with its fonts once it has closed.
            // The release is posted, so it runs after the clicked item's handler.
            menu.Closed += delegate
            {
                menu.BeginInvoke(new Action(delegate { menu.Dispose(); menuFont.Dispose(); boldFont.Dispose(); }));
            };
            // The menu opens just below the control's bottom edge.
            menu.Show(this, new Point(0, Height + Dpi.S(4)));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);
            // Inset by one unit and shrunk by 2.5, so the border stroke stays inside the client
            // area.
            RectangleF frame = new RectangleF(1, 1, Width - 2.5f, Height - 2.5f);
            using (GraphicsPath path = Theme2026.RoundedRect(frame, Dpi.F(10f)))
            using (SolidBrush fill = new SolidBrush(_hover ? Color.White : Theme2026.SurfaceSoft))
            using (Pen border = new Pen(_hover ? Theme2026.TealStart : Theme2026.Border, Dpi.F(1f)))
            {
                e.Graphics.FillPath(fill, path);
                e.Graphics.DrawPath(border, path);
            }

            float printerSize = Dpi.F(16);
            Theme2026.DrawIcon(e.Graphics, "printer", new RectangleF(Dpi.F(13), (Height - printerSize) / 2f, printerSize, printerSize), Theme2026.SubInk, 1.45f);

            // Indexing is in range whenever the index is non-negative, because only SetItems and
            // the menu handlers set it, and both stay within _items.
            string label = _selectedIndex >= 0 ? _items[_selectedIndex] : _placeholder;
            Color tc = _selectedIndex >= 0 ? Theme2026.Ink : Theme2026.MutedInk;
            using (Font f = Dpi.Font(13f))
            using (SolidBrush b = new SolidBrush(tc))
            using (StringFormat sf = Theme2026.LeftCenterEllipsis())
            {
                // The label rectangle starts right of the printer icon and leaves room on the
                // right for the chevron.
                e.Graphics.DrawString(label, f, b, new RectangleF(Dpi.F(38), 0, Width - Dpi.F(70), Height), sf);
            }

            float chevronSize = Dpi.F(14);
            Theme2026.DrawIcon(e.Graphics, "chevron-down", new RectangleF(Width - Dpi.F(26), (Height - chevronSize) / 2f, chevronSize, chevronSize), Theme2026.SubInk, 1.6f);
        }
    }
}
