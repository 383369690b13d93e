// Stand-in for Valvovo.Net.UI of the maker's Valvovo.Net library, which can't be had:
// captures the primary screen, with only the member CalteNor calls.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Valvovo.Net.UI
{
    public static class ScreenHelper
    {
        /// <summary>
        /// The primary screen as PNG bytes.
        /// </summary>
        public static byte[] Capture()
        {
            var bounds = Screen.PrimaryScreen.Bounds;
            using (var bitmap = new Bitmap(bounds.Width, bounds.Height))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);

                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
