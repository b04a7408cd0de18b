/*
 * Loads an image embedded in this assembly as a frozen WPF bitmap; a missing resource or any load
 * failure returns null instead of throwing.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FenvaRia.ApexWatch.UI
{
    internal static class AppImages
    {
        public const string Logo = "ApexWatch.Logo.png";

        public static ImageSource Load(string resourceName)
        {
            try
            {
                using (var stream = typeof(AppImages).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return null;

                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes during EndInit, so the image outlives the disposed stream;
                    // Freeze allows cross-thread use.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
