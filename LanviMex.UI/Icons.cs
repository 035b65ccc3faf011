using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LanviMex.UI
{
    /// <summary>The ribbon's button images.</summary>
    public static class Icons
    {
        /// <summary>
        /// A transparent square of size x size pixels: there is no art yet, and Revit's ribbon
        /// needs some ImageSource of the right size for each button.
        /// </summary>
        public static ImageSource IssueDrawings(int size)
        {
            var stride = size * 4;
            var image = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgra32, null, new byte[stride * size], stride);
            // Frozen so the ribbon can use it from any thread and WPF need not watch it for changes.
            image.Freeze();
            return image;
        }
    }
}
