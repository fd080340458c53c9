/*
 * A rounded push button that paints itself in one of three styles: a grey fill when disabled, a
 * teal gradient for a primary button, or a white bordered fill otherwise. The mouse handlers
 * update the hover and pressed flags and call Invalidate after each change, so OnPaint picks the
 * matching colours. Leaving the control clears both flags.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    public class ModernButton : ModernControl
    {
        private bool _hover;
        private bool _pressed;
        public bool IsPrimary;
        /// <summary>
        /// OnPaint passes this through Dpi.F on every paint, so a new value shows at the next
        /// repaint.
        /// </summary>
        public float CornerRadiusLogical = 10.5f;

        public ModernButton(string text, bool isPrimary)
        {
            Text = text;
            IsPrimary = isPrimary;
            Cursor = Cursors.Hand;
            Font = Dpi.Font(13.5f, FontStyle.Bold);
            Size = Dpi.Size(140, 42);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // The text is painted by OnPaint, so a new text (e.g. after RefreshControlsState) needs a repaint.
            Invalidate();
            base.OnTextChanged(e);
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
            _pressed = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            _pressed = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);
            // The half-unit offset and the 1.5 shrink keep the one-unit border stroke inside the
            // client area, so it is not clipped at the right and bottom edges.
            RectangleF frame = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            float corner = Dpi.F(CornerRadiusLogical);

            using (GraphicsPath path = Theme2026.RoundedRect(frame, corner))
            {
                if (!Enabled)
                {
                    using (SolidBrush brush = new SolidBrush(Color.FromArgb(203, 213, 225)))
                    {
                        e.Graphics.FillPath(brush, path);
                    }
                }
                else if (IsPrimary)
                {
                    // Pressed wins over hover, because _pressed picks each colour first and _hover
                    // only decides between the two normal colours.
                    Color fillA = _pressed ? Color.FromArgb(11, 118, 110) : (_hover ? Theme2026.TealHoverStart : Theme2026.TealStart);
                    Color fillB = _pressed ? Color.FromArgb(13, 94, 88) : (_hover ? Theme2026.TealHoverEnd : Theme2026.TealEnd);
                    using (LinearGradientBrush brush = new LinearGradientBrush(frame, fillA, fillB, 110f))
                    {
                        e.Graphics.FillPath(brush, path);
                    }
                    // The highlight line is drawn under a clip to the rounded path. The saved
                    // state is restored afterwards so the clip does not cut the text drawn later.
                    var topSaved = SaveClip(e.Graphics, path);
                    using (Pen top = new Pen(Color.FromArgb(52, 255, 255, 255), Dpi.F(1f)))
                    {
                        // The line sits one unit below the top edge and stops corner units short
                        // of each side, so it stays on the flat part of the top.
                        e.Graphics.DrawLine(top, frame.Left + corner, frame.Top + 1f, frame.Right - corner, frame.Top + 1f);
                    }
                    e.Graphics.Restore(topSaved);
                }
                else
                {
                    Color backgroundColor = _pressed ? Theme2026.Border : (_hover ? Theme2026.SurfaceSoft : Color.White);
                    using (SolidBrush fill = new SolidBrush(backgroundColor))
                    {
                        e.Graphics.FillPath(fill, path);
                    }
                    using (Pen border = new Pen(_hover ? Theme2026.BorderStrong : Theme2026.Border, Dpi.F(1f)))
                    {
                        e.Graphics.DrawPath(border, path);
                    }
                }
            }

            // Disabled and primary buttons both get white text, and only an enabled secondary
            // button uses Ink.
            Color textColor = !Enabled ? Color.White : (IsPrimary ? Color.White : Theme2026.Ink);
            using (SolidBrush textBrush = new SolidBrush(textColor))
            using (StringFormat sf = Theme2026.CenterAll())
            {
                e.Graphics.DrawString(Text, Font, textBrush, new RectangleF(0, 0, Width, Height), sf);
            }
        }

        /// <summary>
        /// Returns the state from before the clip was set, and the caller must pass it to Restore
        /// to undo the clip.
        /// </summary>
        private static GraphicsState SaveClip(Graphics g, GraphicsPath p)
        {
            var state = g.Save();
            g.SetClip(p);
            return state;
        }
    }
}
