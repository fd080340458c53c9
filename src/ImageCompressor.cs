/*
 * Turns a bitmap into upload bytes. Both public methods shrink it so its longer side is at most
 * maxSide, paint it onto a white 24-bit canvas and encode it. EncodeCrispImage prefers PNG and
 * switches to JPEG at quality 95 only when the PNG is too large, reporting the chosen extension
 * and MIME type through its out parameters. EncodeFastJpeg goes straight to JPEG at quality 94.
 * Both return null for a null source or one with no pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace PriteTro
{
    public static class ImageCompressor
    {
        /// <summary>
        /// 3,584,000 bytes is 3500 × 1024; a PNG larger than this is dropped in favour of JPEG.
        /// </summary>
        private const int PNG_FALLBACK_LIMIT_BYTES = 3584000;

        public static byte[] EncodeCrispImage(Bitmap src, int maxSide, out string ext, out string mimeType)
        {
            // The out values are set before the null checks, so callers see PNG values even when
            // null is returned.
            ext = ".png";
            mimeType = "image/png";
            if (src == null) return null;
            int w = src.Width;
            int h = src.Height;
            if (w <= 0 || h <= 0) return null;

            int outW = w;
            int outH = h;
            int longSide = Math.Max(w, h);
            // A maxSide of 0 or less turns scaling off. For a 3000×1500 source and maxSide 1600
            // the scale is 0.5333, which gives 1600×800; Math.Max keeps a very thin image at least
            // 1 pixel in each direction.
            if (maxSide > 0 && longSide > maxSide)
            {
                double scale = maxSide / (double)longSide;
                outW = Math.Max(1, (int)Math.Round(w * scale));
                outH = Math.Max(1, (int)Math.Round(h * scale));
            }

            // Drawing onto a white 24bpp canvas drops any alpha channel, so transparent areas come
            // out white in both the PNG and the JPEG output.
            using (var rgb = new Bitmap(outW, outH, PixelFormat.Format24bppRgb))
            {
                using (Graphics gRgb = Graphics.FromImage(rgb))
                {
                    gRgb.Clear(Color.White);
                    gRgb.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    gRgb.SmoothingMode = SmoothingMode.HighQuality;
                    gRgb.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    gRgb.DrawImage(src, new Rectangle(0, 0, outW, outH));
                }

                using (var pngMs = new MemoryStream())
                {
                    rgb.Save(pngMs, ImageFormat.Png);
                    byte[] pngBytes = pngMs.ToArray();
                    // An empty PNG result also falls through to JPEG.
                    if (pngBytes.Length > 0 && pngBytes.Length <= PNG_FALLBACK_LIMIT_BYTES)
                    {
                        ext = ".png";
                        mimeType = "image/png";
                        return pngBytes;
                    }
                }

                ext = ".jpg";
                mimeType = "image/jpeg";
                return EncodeBitmapAsJpeg(rgb, 95L);
            }
        }

        /// <summary>
        /// Uses the same resize and white canvas as EncodeCrispImage but skips the PNG attempt.
        /// </summary>
        public static byte[] EncodeFastJpeg(Bitmap src, int maxSide)
        {
            if (src == null) return null;
            int w = src.Width;
            int h = src.Height;
            if (w <= 0 || h <= 0) return null;

            int outW = w;
            int outH = h;
            int longSide = Math.Max(w, h);
            if (maxSide > 0 && longSide > maxSide)
            {
                double scale = maxSide / (double)longSide;
                outW = Math.Max(1, (int)Math.Round(w * scale));
                outH = Math.Max(1, (int)Math.Round(h * scale));
            }

            using (var rgb = new Bitmap(outW, outH, PixelFormat.Format24bppRgb))
            {
                using (Graphics gRgb = Graphics.FromImage(rgb))
                {
                    gRgb.Clear(Color.White);
                    gRgb.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    gRgb.SmoothingMode = SmoothingMode.HighQuality;
                    gRgb.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    gRgb.DrawImage(src, new Rectangle(0, 0, outW, outH));
                }
                return EncodeBitmapAsJpeg(rgb, 94L);
            }
        }

        /// <summary>
        /// Uses the JPEG encoder with an explicit quality parameter when one is found. Otherwise it
        /// falls back to the plain JPEG save, whose quality GDI+ picks.
        /// </summary>
        private static byte[] EncodeBitmapAsJpeg(Bitmap rgb, long quality)
        {
            using (var ms = new MemoryStream())
            {
                ImageCodecInfo jpegCodec = FindJpegCodec();
                if (jpegCodec != null)
                {
                    using (EncoderParameters ep = new EncoderParameters(1))
                    {
                        ep.Param[0] = new EncoderParameter(Encoder.Quality, quality);
                        rgb.Save(ms, jpegCodec, ep);
                        return ms.ToArray();
                    }
                }
                rgb.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Scans the installed encoders for the one whose FormatID matches the JPEG format GUID. No
        /// match, or an exception, returns null, which sends EncodeBitmapAsJpeg down its fallback
        /// path.
        /// </summary>
        private static ImageCodecInfo FindJpegCodec()
        {
            try
            {
                ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
                for (int i = 0; i < codecs.Length; i++)
                {
                    if (codecs[i].FormatID == ImageFormat.Jpeg.Guid)
                    {
                        return codecs[i];
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
