/*
 * Holds one captured print job: a preview bitmap, extracted vector text, page and row counts, and
 * a reliability flag. Dispose releases only the bitmap and nulls it, so a second call does
 * nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;

namespace PriteTro
{
    public class EmfCapturePackage : IDisposable
    {
        public Bitmap PreviewImage;
        public string VectorText;
        public int PageCount;
        public int DetectedRows;
        /// <summary>可信矢量文本标记：为 true 时矢量文本视为可信信息。</summary>
        public bool VectorTextReliable;

        public void Dispose()
        {
            if (PreviewImage != null)
            {
                PreviewImage.Dispose();
                PreviewImage = null;
            }
        }
    }
}
