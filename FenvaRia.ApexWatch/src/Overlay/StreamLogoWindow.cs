/*
 * Shows the logo image in a dark rounded frame for live streams. The base class's timer asks
 * WantsToShow, and a drag writes the new place through Position into the logo's left and top
 * settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenvaRia.ApexWatch.UI;

namespace FenvaRia.ApexWatch.Overlay
{
    /// <summary>The ApexWatch logo on screen, for live streams.</summary>
    public sealed class StreamLogoWindow : OverlayWindowBase
    {
        /// <summary>
        /// Shared by every logo window. A null load is not kept, so the next access tries again.
        /// </summary>
        private static ImageSource _logo;
        private readonly Border _frame = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(8) };
        private readonly Image _image = new Image { Stretch = Stretch.Uniform };

        public StreamLogoWindow(ApexWatchPlugin plugin) : base(plugin)
        {
            Title = "ApexWatch logo";
            _image.Source = Logo;
            _frame.Child = _image;
            Content = _frame;
        }

        /// <summary>The logo (res\ApexWatch.Logo.png), loaded once.</summary>
        public static ImageSource Logo => _logo ?? (_logo = AppImages.Load(AppImages.Logo));

        protected override bool WantsToShow() => Settings.StreamLogoEnabled && OverlayAllowed;

        protected override Point Position
        {
            get => new Point(Settings.StreamLogoLeft, Settings.StreamLogoTop);
            set { Settings.StreamLogoLeft = value.X; Settings.StreamLogoTop = value.Y; }
        }

        public override void ApplySettings()
        {
            if (Settings == null) return;
            ImageSource logo = Logo;
            // The width is 120 times the scale, so 1.5 gives 180. The height keeps the logo's
            // ratio, so a 200 by 100 logo gets 90; a missing or zero-width logo gets a square.
            double size = 120 * Settings.StreamLogoScale;
            _image.Width = size;
            _image.Height = logo != null && logo.Width > 0 ? size * logo.Height / logo.Width : size;
            _frame.Background = BrushOf(Colors.Black, Settings.StreamLogoBackgroundOpacity);
            // The base runs last: it places the window, applies the lock, runs a first Tick and
            // starts the timer.
            base.ApplySettings();
        }
    }
}
