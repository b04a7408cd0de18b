using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Overlay
{
    /// <summary>
    /// A borderless, transparent, topmost window over the game: out of the taskbar and Alt-Tab,
    /// never activated. Locked, clicks pass through it; unlocked, it can be dragged and its new
    /// position is saved. Its own timer refreshes the content and the in-game visibility.
    /// </summary>
    public abstract class OverlayWindowBase : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TRANSPARENT = 0x20;
        private const int WS_EX_TOOLWINDOW = 0x80;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        protected readonly ApexWatchPlugin Plugin;
        private readonly DispatcherTimer _timer;
        private bool _locked;

        protected OverlayWindowBase(ApexWatchPlugin plugin)
        {
            Plugin = plugin;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // Settings are applied once the handle exists (the plugin creates it hidden), after
            // EnsureHandle has returned.
            SourceInitialized += (s, e) => Dispatcher.BeginInvoke(new Action(ApplySettings));
            MouseLeftButtonDown += OnMouseDown;
            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(40) };
            _timer.Tick += (s, e) => Tick();
            Closed += (s, e) => _timer.Stop();
        }

        protected ApexWatchSettings Settings => Plugin.Settings;

        /// <summary>Whether the window has something to show now.</summary>
        protected abstract bool WantsToShow();

        /// <summary>The position setting this window moves.</summary>
        protected abstract Point Position { get; set; }

        /// <summary>Re-reads every setting and text.</summary>
        public virtual void ApplySettings()
        {
            if (Settings == null) return;
            _locked = Settings.OverlayLocked;
            Point p = Position;
            Left = p.X;
            Top = p.Y;
            ToolTip = _locked ? null : Loc.T("ov_tooltip_drag");
            Cursor = _locked ? null : Cursors.SizeAll;
            SetExtendedStyle();
            Tick();
            _timer.Start();
        }

        /// <summary>Refreshes the content, then shows or hides the window.</summary>
        protected virtual void Tick()
        {
            if (Settings == null) return;
            bool show = WantsToShow();
            if (show && !IsVisible) Show();
            else if (!show && IsVisible) Hide();
        }

        /// <summary>Visible only while enabled and, with "only in game", while a game runs.</summary>
        protected bool OverlayAllowed => !Settings.OverlayOnlyInGame || Plugin.IsGameRunning;

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_locked) return;
            try { DragMove(); } catch (InvalidOperationException) { return; }
            Position = new Point(Left, Top);
            Plugin.RequestSaveSettings();
            Plugin.OnOverlayMoved();
        }

        private void SetExtendedStyle()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero) return;
            int style = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
            style = _locked ? style | WS_EX_TRANSPARENT : style & ~WS_EX_TRANSPARENT;
            SetWindowLong(hwnd, GWL_EXSTYLE, style);
        }

        protected static Color ParseColor(string text, Color fallback) => HeartRateZones.ColorOrDefault(text, fallback);

        protected static SolidColorBrush BrushOf(Color color, double opacity = 1.0)
        {
            var brush = new SolidColorBrush(color) { Opacity = Math.Max(0, Math.Min(1, opacity)) };
            brush.Freeze();
            return brush;
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, int value);
    }
}
