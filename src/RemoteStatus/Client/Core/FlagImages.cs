using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obvilin.ClientCommon.Core
{
    public enum FlagSize
    {
        Small16
    }

    /// <summary>
    /// Country flag images. There is no flag art, so every code and size gives the same blank
    /// placeholder.
    /// </summary>
    public static class FlagImages
    {
        private static readonly BitmapSource _blank = CreateBlank();

        private static BitmapSource CreateBlank()
        {
            var image = BitmapSource.Create(16, 11, 96, 96, PixelFormats.Bgra32, null, new byte[16 * 11 * 4], 16 * 4);
            image.Freeze();
            return image;
        }

        public static ImageSource GetFlagImage(string countryCode, FlagSize flagSize)
        {
            return _blank;
        }
    }
}
