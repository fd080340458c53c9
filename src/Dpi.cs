/*
 * Reads the screen's horizontal DPI once in the static constructor and turns it into a scale
 * factor clamped to 1.0–2.5. It also picks two installed font families. Every helper multiplies
 * 96-dpi logical values by that same Scale. Fonts are built in pixel units, so their size follows
 * Scale exactly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace PriteTro
{
    /// <summary>
    /// DPI 感知辅助：高分屏按屏幕 DPI 等比放大（上限 2.5 倍）。
    /// </summary>
    public static class Dpi
    {
        /// <summary>当前屏幕相对 96dpi 的缩放比例（1.0 ~ 2.5）。</summary>
        public static readonly float Scale;

        /// <summary>窗体/对话框优先使用的原生中文字体（避免宋体衬线在小字号下发虚）。</summary>
        public static readonly string UiFontName;

        /// <summary>拉丁字母/数字为主的文本优先使用的字体。</summary>
        public static readonly string LatinFontName;

        static Dpi()
        {
            // The default of 1 stays if GetDC fails or the call throws, so layout falls back to
            // unscaled 96-dpi sizes.
            float s = 1f;
            try
            {
                IntPtr hdc = NativeWin32.GetDC(IntPtr.Zero);
                if (hdc != IntPtr.Zero)
                {
                    int logX = NativeWin32.GetDeviceCaps(hdc, 88); // LOGPIXELSX
                    // The screen DC is released right after the single read, before any other
                    // work.
                    NativeWin32.ReleaseDC(IntPtr.Zero, hdc);
                    // Readings below 96 leave s at 1, so the UI is never shrunk. For example, 120
                    // gives 1.25 and 144 gives 1.5.
                    if (logX >= 96) s = logX / 96f;
                }
            }
            catch { }
            if (s < 1f) s = 1f;
            // For example, 288 dpi would give 3.0, which is clamped to 2.5.
            if (s > 2.5f) s = 2.5f;
            Scale = s;
            // Candidate order sets priority: the UI font prefers the YaHei families and the Latin
            // font prefers Segoe UI.
            UiFontName = PickAvailableFont(new string[] { "Microsoft YaHei UI", "Microsoft YaHei", "Segoe UI" });
            LatinFontName = PickAvailableFont(new string[] { "Segoe UI", "Microsoft YaHei UI", "Microsoft YaHei" });
        }

        /// <summary>
        /// Matches case-insensitively against installed family names; the first candidate found in
        /// list order wins. If none is installed or enumeration throws, the message box font's
        /// family is used.
        /// </summary>
        private static string PickAvailableFont(string[] candidates)
        {
            try
            {
                HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FontFamily ff in FontFamily.Families) set.Add(ff.Name);
                foreach (string c in candidates)
                    if (set.Contains(c)) return c;
            }
            catch { }
            return SystemFonts.MessageBoxFont.FontFamily.Name;
        }

        /// <summary>把逻辑像素缩放到当前 DPI（四舍五入）。</summary>
        public static int S(int px) { return (int)Math.Round(px * Scale); }
        /// <summary>浮点版，保持坐标/边距的等比例。</summary>
        public static float F(float px) { return px * Scale; }
        /// <summary>
        /// Each value is rounded on its own through S using Math.Round's round-half-to-even rule.
        /// At Scale 1.25, S(2)=2.5 becomes 2 while S(6)=7.5 becomes 8.
        /// </summary>
        public static Size Size(int w, int h) { return new Size(S(w), S(h)); }
        public static Point Pt(int x, int y) { return new Point(S(x), S(y)); }
        public static Rectangle Rect(int x, int y, int w, int h) { return new Rectangle(S(x), S(y), S(w), S(h)); }
        /// <summary>
        /// Uses F, so nothing is rounded here.
        /// </summary>
        public static RectangleF RectF(float x, float y, float w, float h) { return new RectangleF(F(x), F(y), F(w), F(h)); }

        /// <summary>按当前 DPI 创建 Font。传入逻辑像素（96dpi 下的设计尺寸），并使用 GraphicsUnit.Pixel 以精确控制目标像素大小。</summary>
        public static Font Font(float logicalPx, FontStyle style)
        {
            // For example, 12 logical px at Scale 1.5 gives an 18-pixel font. The caller owns the
            // returned Font.
            return new Font(UiFontName, logicalPx * Scale, style, GraphicsUnit.Pixel);
        }
        public static Font Font(float logicalPx)
        {
            return new Font(UiFontName, logicalPx * Scale, FontStyle.Regular, GraphicsUnit.Pixel);
        }
        /// <summary>拉丁字母/数字为主的文本使用 <see cref="LatinFontName"/>。</summary>
        public static Font LatinFont(float logicalPx, FontStyle style)
        {
            // Same pixel-size rule as Font, but with the Latin-first family.
            return new Font(LatinFontName, logicalPx * Scale, style, GraphicsUnit.Pixel);
        }
    }
}
