using System.Windows.Media;

namespace FenvaRia.ApexWatch.UI
{
    /// <summary>Images for SimHub's interface.</summary>
    public static class WvIcons
    {
        /// <summary>SimHub's left-menu icon: the logo, or a plain drawn heart without it.</summary>
        public static ImageSource MenuIcon
        {
            get
            {
                ImageSource logo = AppImages.Load(AppImages.Logo);
                if (logo != null) return logo;
                var heart = new DrawingImage(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50)), null,
                    Geometry.Parse("M 10,18 C 0,11 0,3 5,2 C 8,1.5 10,5 10,5 C 10,5 12,1.5 15,2 C 20,3 20,11 10,18 Z")));
                heart.Freeze();
                return heart;
            }
        }
    }
}
