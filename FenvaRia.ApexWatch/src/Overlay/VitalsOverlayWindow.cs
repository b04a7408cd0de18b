/*
 * Draws the heart rate and session calories over the game in one of two windows. The Main part
 * holds the heart row and, unless the calories are set apart, the calorie row; the Calories part
 * holds that row alone when they are. ApplySettings copies fonts, sizes, colours and the frame's
 * look from the settings, then lets the base place the window and start its timer. Each tick reads
 * the latest vitals snapshot and the recorder's calories, colours the heart by its zone, advances
 * the animations, and only then lets the base show or hide the window.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Overlay
{
    /// <summary>
    /// The in-game overlay: the heart rate with its zone colour and name, and the calories of the
    /// session (in the main part unless shown apart, then in a second window of their own).
    /// </summary>
    public sealed class VitalsOverlayWindow : OverlayWindowBase
    {
        /// <summary>
        /// Parsed once and shared; the paths stretch them uniformly to the icon size set in
        /// ApplySettings.
        /// </summary>
        private static readonly Geometry HeartShape = Geometry.Parse("M 10,18 C 0,11 0,3 5,2 C 8,1.5 10,5 10,5 C 10,5 12,1.5 15,2 C 20,3 20,11 10,18 Z");
        private static readonly Geometry FlameShape = Geometry.Parse("M 9,0 C 11,5 17,8 16,14 C 15.5,18 12.5,20 9,20 C 5.5,20 2,18 2,13.5 C 2,10 5,8 5.5,5 C 7.5,7 8,8.5 7.5,10.5 C 10.5,8 10.5,4 9,0 Z");

        /// <summary>
        /// Fixed at construction; it decides which rows can show and which pair of position
        /// settings a drag moves.
        /// </summary>
        private readonly OverlayPart _part;
        private readonly Border _frame = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 12, 6) };
        private readonly StackPanel _layout = new StackPanel();
        private readonly StackPanel _heartPart = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
        private readonly StackPanel _kcalPart = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
        /// <summary>
        /// Scales around its centre, so the beat pulses in place.
        /// </summary>
        private readonly Path _heart = new Path { Data = HeartShape, Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(0.5, 0.5) };
        /// <summary>
        /// The origin is at the bottom centre, so the flame grows and sways from its base.
        /// </summary>
        private readonly Path _flame = new Path { Data = FlameShape, Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(0.5, 1) };
        private readonly TextBlock _hrValue = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold };
        private readonly TextBlock _hrLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _kcalValue = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold };
        private readonly TextBlock _kcalLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// One effect reused across ticks: Animate drives its blur and opacity, and ApplySettings
        /// attaches it to the heart only for the glow animation.
        /// </summary>
        private readonly DropShadowEffect _glow = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 0 };
        /// <summary>
        /// The zero point of the time-based animations.
        /// </summary>
        private readonly DateTime _epoch = DateTime.UtcNow;
        /// <summary>
        /// Position within the current beat, from 0 up to but not including 1.
        /// </summary>
        private double _beatPhase;
        private DateTime _lastTick = DateTime.UtcNow;

        public VitalsOverlayWindow(ApexWatchPlugin plugin, OverlayPart part) : base(plugin)
        {
            _part = part;
            Title = part == OverlayPart.Main ? "ApexWatch" : "ApexWatch kcal";
            // Animate casts these transforms back, so their types and the group's order (scale
            // first, then rotate) must stay as they are.
            _heart.RenderTransform = new ScaleTransform();
            _flame.RenderTransform = new TransformGroup { Children = { new ScaleTransform(), new RotateTransform() } };
            _heartPart.Children.Add(_heart);
            _heartPart.Children.Add(_hrValue);
            _heartPart.Children.Add(_hrLabel);
            _kcalPart.Children.Add(_flame);
            _kcalPart.Children.Add(_kcalValue);
            _kcalPart.Children.Add(_kcalLabel);
            _layout.Children.Add(_heartPart);
            _layout.Children.Add(_kcalPart);
            _frame.Child = _layout;
            Content = _frame;
        }

        /// <summary>
        /// The heart row never appears in the Calories part.
        /// </summary>
        private bool ShowsHeart => _part == OverlayPart.Main && Settings.OverlayShowHeart;

        /// <summary>
        /// With OverlaySeparate off, the calories appear in the Main window; with it on, they
        /// appear only in the Calories window, so they never show twice.
        /// </summary>
        private bool ShowsCalories => Settings.OverlayShowCalories
            && (_part == OverlayPart.Main ? !Settings.OverlaySeparate : Settings.OverlaySeparate);

        /// <summary>
        /// A window with no row to show stays hidden even while the overlay is enabled.
        /// </summary>
        protected override bool WantsToShow() => Settings.OverlayEnabled && OverlayAllowed && (ShowsHeart || ShowsCalories);

        protected override Point Position
        {
            get => _part == OverlayPart.Main
                ? new Point(Settings.OverlayLeft, Settings.OverlayTop)
                : new Point(Settings.OverlayKcalLeft, Settings.OverlayKcalTop);
            set
            {
                if (_part == OverlayPart.Main) { Settings.OverlayLeft = value.X; Settings.OverlayTop = value.Y; }
                else { Settings.OverlayKcalLeft = value.X; Settings.OverlayKcalTop = value.Y; }
            }
        }

        public override void ApplySettings()
        {
            ApexWatchSettings s = Settings;
            if (s == null) return;
            FontFamily font = OverlayFonts.Get(s.OverlayFont);
            foreach (TextBlock t in new[] { _hrValue, _hrLabel, _kcalValue, _kcalLabel }) t.FontFamily = font;
            _hrValue.FontSize = _kcalValue.FontSize = s.OverlayValueSize;
            _hrLabel.FontSize = _kcalLabel.FontSize = s.OverlayLabelSize;
            _kcalLabel.Text = Loc.T("ov_kcal_unit");
            // Margins and icons follow the value size: size 30 gives a 6 left and 4.5 right margin
            // and a 24-unit icon.
            _hrValue.Margin = _kcalValue.Margin = new Thickness(s.OverlayValueSize * 0.2, 0, s.OverlayValueSize * 0.15, 0);
            _heart.Width = _heart.Height = _flame.Width = _flame.Height = s.OverlayValueSize * 0.8;
            _hrValue.Foreground = _kcalValue.Foreground = BrushOf(ParseColor(s.OverlayValueColor, Colors.White));
            _flame.Fill = BrushOf(ParseColor(s.OverlayFlameColor, Color.FromRgb(0xFF, 0x70, 0x43)));
            _layout.Orientation = s.OverlayVertical ? Orientation.Vertical : Orientation.Horizontal;
            _frame.Background = BrushOf(Colors.Black, s.OverlayBackgroundOpacity);
            _frame.BorderBrush = BrushOf(ParseColor(s.OverlayBorderColor, Colors.Gold), s.OverlayBorderOpacity);
            _frame.BorderThickness = new Thickness(s.OverlayBorderThickness);
            // LayoutTransform, not RenderTransform, so SizeToContent grows the window with the
            // scale.
            _frame.LayoutTransform = new ScaleTransform(s.OverlayScale, s.OverlayScale);
            // The flame's glow is fixed; its pulse comes from the opacity set in Animate.
            _heart.Effect = s.OverlayAnimation == 3 ? _glow : null;
            _flame.Effect = s.OverlayFlameAnimation == 3 ? new DropShadowEffect { ShadowDepth = 0, BlurRadius = 12, Color = Colors.OrangeRed } : null;
            base.ApplySettings();
        }

        protected override void Tick()
        {
            ApexWatchSettings s = Settings;
            if (s == null) return;
            // Re-checked each tick, as ShowsHeart and ShowsCalories read the settings live.
            _heartPart.Visibility = ShowsHeart ? Visibility.Visible : Visibility.Collapsed;
            _kcalPart.Visibility = ShowsCalories ? Visibility.Visible : Visibility.Collapsed;

            DateTime now = DateTime.UtcNow;
            VitalsSnapshot v = Plugin.State.Current;
            // Zero when the link is down, there is no contact, or the reading is too old, which
            // sends the display to the placeholder branch.
            int hr = v.ValidHeartRate(now);
            Color zoneColor;
            if (hr > 0)
            {
                int zone = HeartRateZones.Compute(Plugin.Zones, hr);
                zoneColor = ParseColor(HeartRateZones.ColorOf(Plugin.Zones, zone), Colors.Gray);
                _hrValue.Text = hr.ToString(CultureInfo.InvariantCulture);
                // The zone name replaces the bpm unit when that option is on.
                _hrLabel.Text = s.OverlayShowZoneName ? HeartRateZones.NameOf(Plugin.Zones, zone) : "bpm";
            }
            else
            {
                zoneColor = ParseColor(HeartRateZones.BelowZoneColor, Colors.Gray);
                _hrValue.Text = "--";
                // The placeholder gives the first reason that applies: link down, then no sensor
                // contact, then waiting for a fresh reading.
                _hrLabel.Text = !v.Connected ? Loc.T("ov_not_connected")
                    : !v.SensorContact ? Loc.T("ov_no_contact") : Loc.T("ov_waiting");
            }
            // An empty label or heart colour setting follows the zone colour, and an unparsable
            // one also falls back to it.
            Brush labels = BrushOf(string.IsNullOrEmpty(s.OverlayLabelColor) ? zoneColor : ParseColor(s.OverlayLabelColor, zoneColor));
            _hrLabel.Foreground = _kcalLabel.Foreground = labels;
            Color heartColor = string.IsNullOrEmpty(s.OverlayHeartColor) ? zoneColor : ParseColor(s.OverlayHeartColor, zoneColor);
            _heart.Fill = BrushOf(heartColor);
            _glow.Color = heartColor;

            // Without a recorder the value shows 0; otherwise it is rounded to whole kcal in the
            // display culture.
            double kcal = Plugin.Recorder != null ? Plugin.Recorder.CurrentKcal : 0;
            _kcalValue.Text = Math.Round(kcal).ToString("0", Loc.Culture);

            Animate(s, hr, now);
            // The base runs last, so the window is shown or hidden only after its content is up to
            // date.
            base.Tick();
        }

        /// <summary>Heart animations (0 none, 1 beat, 2 breath, 3 glow, 4 bounce, 5 ripple) and flame ones (0 none, 1 flicker, 2 sway, 3 glow, 4 flare, 5 hot colour).</summary>
        private void Animate(ApexWatchSettings s, int hr, DateTime now)
        {
            // Elapsed time is capped at 0.2 s, so a stalled timer does not jump the beat. At 120
            // bpm, a 40 ms tick advances the phase by 0.08.
            double dt = Math.Min(0.2, (now - _lastTick).TotalSeconds);
            _lastTick = now;
            // The beat follows the heart rate; without a reading it rests at 60 bpm.
            _beatPhase = (_beatPhase + dt * (hr > 0 ? hr : 60) / 60.0) % 1.0;
            double t = (now - _epoch).TotalSeconds;
            // The pulse fades fast: at half a beat, phase 0.5 gives about 0.02.
            double beat = Math.Exp(-_beatPhase * 8);   // 1 at the beat, fading
            var heartScale = (ScaleTransform)_heart.RenderTransform;
            // Neutral values. Each case changes only what it animates, and all three are written
            // back below, so switching animation leaves nothing behind.
            double scale = 1, opacity = 1, y = 0;
            switch (s.OverlayAnimation)
            {
                case 1: scale = 1 + 0.18 * beat; break;
                // Breath ignores the heart rate: a 4-second sine, with scale from 0.92 to 1.08 and
                // opacity from 0.5 to 1.
                case 2: scale = 1 + 0.08 * Math.Sin(t * Math.PI / 2); opacity = 0.75 + 0.25 * Math.Sin(t * Math.PI / 2); break;
                // Glow leaves the scale alone: blur 18 and full opacity at the beat, falling
                // toward 4 and 0.4.
                case 3: _glow.BlurRadius = 4 + 14 * beat; _glow.Opacity = 0.4 + 0.6 * beat; break;
                // Bounce lifts the heart 6 units at the beat; the matching negative bottom margin
                // keeps the row's height unchanged.
                case 4: y = -6 * beat; break;
                // Ripple grows and fades through each beat, from scale 1 at the beat to nearly 1.3
                // with opacity near 0.4 just before the next.
                case 5: scale = 1 + 0.3 * _beatPhase; opacity = 1 - 0.6 * _beatPhase; break;
            }
            heartScale.ScaleX = heartScale.ScaleY = scale;
            _heart.Opacity = opacity;
            _heart.Margin = new Thickness(0, y, 0, -y);

            var flame = (TransformGroup)_flame.RenderTransform;
            var flameScale = (ScaleTransform)flame.Children[0];
            var flameRotate = (RotateTransform)flame.Children[1];
            // A product of two sines at unrelated rates, kept between 0 and 1, for an irregular
            // flicker.
            double flicker = 0.5 + 0.5 * Math.Sin(t * 13) * Math.Sin(t * 7.3);
            // Reset each tick, so a change of flame animation leaves no scale, angle or opacity
            // behind.
            flameScale.ScaleX = flameScale.ScaleY = 1;
            flameRotate.Angle = 0;
            _flame.Opacity = 1;
            switch (s.OverlayFlameAnimation)
            {
                case 1: flameScale.ScaleY = 0.9 + 0.15 * flicker; _flame.Opacity = 0.8 + 0.2 * flicker; break;
                // Sway tilts the flame up to 8 degrees either way around its base.
                case 2: flameRotate.Angle = 8 * Math.Sin(t * 3); break;
                case 3: _flame.Opacity = 0.7 + 0.3 * Math.Sin(t * 4); break;
                // Flare swells only on the positive half of the sine, up to 1.25 at the peak, and
                // rests at 1 otherwise.
                case 4: flameScale.ScaleX = flameScale.ScaleY = 1 + 0.25 * Math.Max(0, Math.Sin(t * 2)); break;
                case 5:
                    Color baseColor = ParseColor(s.OverlayFlameColor, Colors.OrangeRed);
                    // Hot colour raises only the green channel, by up to 60 and clamped at 255,
                    // with a new brush each tick.
                    byte g = (byte)Math.Max(0, Math.Min(255, baseColor.G + 60 * flicker));
                    _flame.Fill = BrushOf(Color.FromRgb(baseColor.R, g, baseColor.B));
                    break;
            }
        }
    }
}
