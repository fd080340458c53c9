/*
 * A text field made of a borderless TextBox hosted in a custom-painted panel, which draws the
 * frame, focus ring, leading icon, placeholder and, for password fields, an eye toggle. While the
 * inner box is empty and unfocused it is moved out of view and the panel paints the placeholder
 * itself. Once the box has focus or text, SyncInnerLayout places it between the icon and the right
 * padding. Focus, text and size changes all call SyncInnerLayout, and focus and text changes also
 * call Invalidate, so the layout and the painted state follow the inner box.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PriteTro
{
    public class ModernTextBox : ModernPanel
    {
        private TextBox _inner;
        private string _placeholder;
        private string _iconKind;        
        private bool _isPasswordField;
        private bool _passwordVisible;
        private bool _focused;
        private bool _hover;
        /// <summary>
        /// Hit area of the eye toggle. SyncInnerLayout recomputes it, and the mouse handlers and
        /// OnPaint read it, but it matters only for password fields.
        /// </summary>
        private Rectangle _eyeRect;

        public string InputText
        {
            get { return _inner.Text; }
            set
            {
                // A null value is stored as an empty string.
                _inner.Text = value ?? "";
                SyncInnerLayout();
                Invalidate();
            }
        }

        public TextBox InnerBox { get { return _inner; } }

        public ModernTextBox(string placeholder, bool isPassword, string iconKind)
        {
            _placeholder = placeholder ?? "";
            _isPasswordField = isPassword;
            _iconKind = iconKind;
            Height = Dpi.S(46);
            Cursor = Cursors.IBeam;

            _inner = new TextBox();
            _inner.BorderStyle = BorderStyle.None;
            _inner.Font = Dpi.Font(13.5f);
            _inner.ForeColor = Theme2026.Ink;
            _inner.BackColor = Theme2026.SurfaceSoft;
            _inner.UseSystemPasswordChar = isPassword;
            // Once the inner box has a native handle, this sends it a message carrying the
            // placeholder. Any exception is swallowed, and the panel still paints its own
            // placeholder when the box is empty and unfocused.
            _inner.HandleCreated += delegate
            {
                try
                {
                    NativeWin32.SendMessage(_inner.Handle, 0x1501, (IntPtr)1, _placeholder);
                }
                catch { }
            };
            _inner.GotFocus += delegate
            {
                _focused = true;
                // The inner background is switched to the same field colour that OnPaint uses for
                // the focused state.
                _inner.BackColor = Color.White;
                SyncInnerLayout();
                Invalidate();
            };
            _inner.LostFocus += delegate
            {
                _focused = false;
                _inner.BackColor = Theme2026.SurfaceSoft;
                SyncInnerLayout();
                Invalidate();
            };
            _inner.TextChanged += delegate
            {
                SyncInnerLayout();
                Invalidate();
            };
            Controls.Add(_inner);

            MouseEnter += delegate { _hover = true; Invalidate(); };
            MouseLeave += delegate { _hover = false; Invalidate(); };
            Resize += delegate { SyncInnerLayout(); };

            SyncInnerLayout();
        }

        private void SyncInnerLayout()
        {
            // These offsets match OnPaint: the left leaves room for the leading icon, and the
            // right leaves room for the eye toggle.
            int leftOffset = string.IsNullOrEmpty(_iconKind) ? Dpi.S(14) : Dpi.S(40);
            int rightOffset = _isPasswordField ? Dpi.S(38) : Dpi.S(14);
            int ih = _inner.PreferredHeight;
            // Centres the inner box vertically, but never puts it closer to the top than a fixed
            // minimum.
            int innerY = Math.Max(Dpi.S(6), (Height - ih) / 2);

            _eyeRect = new Rectangle(Width - Dpi.S(36), (Height - Dpi.S(26)) / 2, Dpi.S(26), Dpi.S(26));

            // Parking the box at x = -200 with a 1 by 1 size hides it without disabling it, so the
            // panel's placeholder shows and a click can still focus the box.
            if (!_focused && string.IsNullOrEmpty(_inner.Text))
            {
                _inner.Location = new Point(-200, innerY);
                _inner.Size = new Size(1, 1);
                return;
            }
            _inner.Location = new Point(leftOffset, innerY);
            // The width is clamped to a minimum so a very narrow panel still leaves the box a
            // usable width.
            _inner.Size = new Size(Math.Max(Dpi.S(40), Width - leftOffset - rightOffset), ih);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_isPasswordField && _eyeRect.Contains(e.Location))
            {
                Cursor = Cursors.Hand;
            }
            else
            {
                Cursor = Cursors.IBeam;
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// A click on the eye flips visibility, refocuses the inner box and returns without calling
        /// the base handler. Any other click just moves focus to the inner box.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (_isPasswordField && _eyeRect.Contains(e.Location))
            {
                _passwordVisible = !_passwordVisible;
                _inner.UseSystemPasswordChar = !_passwordVisible;
                Invalidate();
                _inner.Focus();
                return;
            }
            _inner.Focus();
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Theme2026.SetupCrisp(e.Graphics);
            float inset = Dpi.F(2.5f);
            // frame is the outer halo area and field is inset on every side, so when focused the
            // teal ring shows only as the band between them.
            RectangleF frame = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            RectangleF field = new RectangleF(inset, inset, Width - inset * 2f - 0.5f, Height - inset * 2f - 0.5f);

            if (_focused)
            {
                using (GraphicsPath haloPath = Theme2026.RoundedRect(frame, Dpi.F(12.5f)))
                using (SolidBrush ringBrush = new SolidBrush(Theme2026.TealRing))
                {
                    e.Graphics.FillPath(ringBrush, haloPath);
                }
            }

            Color fieldColor = _focused ? Color.White : Theme2026.SurfaceSoft;
            Color borderColor = _focused ? Theme2026.TealStart : (_hover ? Theme2026.BorderStrong : Theme2026.Border);
            float borderWidth = _focused ? Dpi.F(1.5f) : Dpi.F(1f);

            using (GraphicsPath path = Theme2026.RoundedRect(field, Dpi.F(10.5f)))
            using (SolidBrush fillBrush = new SolidBrush(fieldColor))
            using (Pen borderPen = new Pen(borderColor, borderWidth))
            {
                e.Graphics.FillPath(fillBrush, path);
                e.Graphics.DrawPath(borderPen, path);
            }

            if (!string.IsNullOrEmpty(_iconKind))
            {
                float iconSize = Dpi.F(16);
                RectangleF iconRect = new RectangleF(Dpi.F(14), (Height - iconSize) / 2f, iconSize, iconSize);
                Theme2026.DrawIcon(e.Graphics, _iconKind, iconRect, _focused ? Theme2026.TealStart : Theme2026.MutedInk, 1.5f);
            }

            // The placeholder is painted under the same condition that hides the inner box in
            // SyncInnerLayout.
            if (!_focused && string.IsNullOrEmpty(_inner.Text) && !string.IsNullOrEmpty(_placeholder))
            {
                float placeholderX = string.IsNullOrEmpty(_iconKind) ? Dpi.F(14) : Dpi.F(40);
                float placeholderRightPad = _isPasswordField ? Dpi.F(42) : Dpi.F(14);
                using (Font f = Dpi.Font(13f))
                using (SolidBrush b = new SolidBrush(Theme2026.MutedInk))
                using (StringFormat sf = Theme2026.LeftCenterEllipsis())
                {
                    e.Graphics.DrawString(_placeholder, f, b, new RectangleF(placeholderX, 0, Width - placeholderX - placeholderRightPad, Height), sf);
                }
            }

            if (_isPasswordField)
            {
                float iconSize = Dpi.F(16);
                RectangleF eyeIconRect = new RectangleF(_eyeRect.X + (_eyeRect.Width - iconSize) / 2f, _eyeRect.Y + (_eyeRect.Height - iconSize) / 2f, iconSize, iconSize);
                Theme2026.DrawIcon(e.Graphics, _passwordVisible ? "eye" : "eye-off", eyeIconRect, _focused ? Theme2026.SubInk : Theme2026.MutedInk, 1.5f);
            }
        }
    }
}
