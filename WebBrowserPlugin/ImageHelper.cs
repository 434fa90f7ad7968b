using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace WebBrowserPlugin
{
    static class ImageHelper
    {
        /// <summary>
        /// Saves the screen from (left, top) to (right, bottom), both included, as a JPEG when the
        /// path ends in .jpg or .jpeg and as a PNG otherwise. Returns 0, or -1 when it fails.
        /// </summary>
        public static int CreateImg(string path, int left, int top, int right, int bottom)
        {
            try
            {
                using (var image = new Bitmap(right - left + 1, bottom - top + 1))
                {
                    using (Graphics graphics = Graphics.FromImage(image))
                        graphics.CopyFromScreen(left, top, 0, 0, image.Size);
                    string extension = Path.GetExtension(path).ToLowerInvariant();
                    image.Save(path, extension == ".jpg" || extension == ".jpeg" ? ImageFormat.Jpeg : ImageFormat.Png);
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
