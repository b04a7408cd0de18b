/*
 * Draws a heart-rate dial. Update stores the reading, zone, colour, zone thresholds, maximum HR
 * and subtitle, and redraws only when one of them changed. OnRender paints everything from those
 * stored fields. The dial sweeps 240 degrees clockwise from 150 degrees, with one equal-angle
 * segment per zone. A reading is placed by where it falls inside its own zone's BPM range, not
 * linearly across the whole scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Overlay;

namespace FenvaRia.ApexWatch.UI
{
    // Arc heart-rate gauge with BPM readout and zone label.
    public sealed class HeartRateGauge : System.Windows.Controls.Control
    {
        private static readonly Color Accent = Color.FromRgb(0, 0xE5, 0xFF);
        private static readonly Color Idle = Color.FromRgb(0x90, 0xA4, 0xAE);
        private int _hr;
        private int _zone;
        private string _zoneName = "";
        private Color _color = Idle;
        private IList<HeartRateZoneSetting> _zones = new List<HeartRateZoneSetting>();
        private int _maxHr = 190;
        private string _subtitle = "";

        public HeartRateGauge()
        {
            Width = 340;
            Height = 236;
            HorizontalAlignment = HorizontalAlignment.Left;
            SnapsToDevicePixels = true;
        }

        /// <summary>
        /// Null strings and a null zone list become empty, and maxHr is raised to at least 100
        /// before the comparison, so repeated identical calls skip InvalidateVisual. The zone list
        /// is copied into a new list, so adding or removing items in the caller's list later does
        /// not change what is drawn.
        /// </summary>
        public void Update(int hr, int zone, string zoneName, Color color, IList<HeartRateZoneSetting> zones, int maxHr, string subtitle)
        {
            zoneName = zoneName ?? "";
            subtitle = subtitle ?? "";
            var zoneCopy = zones ?? new List<HeartRateZoneSetting>();
            maxHr = Math.Max(100, maxHr);
            if (hr == _hr && zone == _zone && zoneName == _zoneName && color == _color && maxHr == _maxHr && subtitle == _subtitle && SameZones(zoneCopy))
                return;
            _hr = hr; _zone = zone; _zoneName = zoneName; _color = color; _zones = new List<HeartRateZoneSetting>(zoneCopy); _maxHr = maxHr; _subtitle = subtitle;
            InvalidateVisual();
        }

        /// <summary>
        /// Compares only the count and each entry's MinBpm and Color, so other setting differences
        /// alone do not trigger a redraw.
        /// </summary>
        private bool SameZones(IList<HeartRateZoneSetting> zones)
        {
            if (zones.Count != _zones.Count) return false;
            for (var i = 0; i < zones.Count; i++)
            {
                if (zones[i].MinBpm != _zones[i].MinBpm || zones[i].Color != _zones[i].Color)
                    return false;
            }
            return true;
        }

        private Color TextColor
        {
            // Falls back to white when Foreground is not a solid brush.
            get { return Foreground is SolidColorBrush b ? b.Color : Colors.White; }
        }

        private static Color WithAlpha(Color c, byte a) { return Color.FromArgb(a, c.R, c.G, c.B); }
        private static SolidColorBrush BrushOf(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
        private Color ZoneColor(int i)
        {
            return i >= 0 && i < _zones.Count
                ? HeartRateZones.ColorOrDefault(_zones[i].Color, Idle)
                : Idle;
        }

        private FormattedText Text(string s, double size, Color c, FontFamily f, FontWeight w)
        {
            // The control's pixels-per-dip keeps glyph metrics right on high-DPI displays, and
            // null text renders as empty.
            return new FormattedText(s ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(f, FontStyles.Normal, w, FontStretches.Normal), size, BrushOf(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double W = ActualWidth, H = ActualHeight;
            if (W <= 0 || H <= 0) return;
            var txt = TextColor;
            var display = OverlayFonts.Get(7);
            var body = OverlayFonts.Get(8);
            // Filling the whole area with a transparent brush makes all of the control
            // hit-testable, not just the strokes.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, W, H));
            double cx = W / 2;
            // At the default 340x236 size, r = min(150, 174/1.62) ≈ 107.4 and cy ≈ 121.4, and r
            // never drops below 40.
            double r = Math.Max(40, Math.Min(W / 2 - 20, (H - 62) / 1.62));
            double cy = r + 14;
            int z2 = _zones.Count > 0 ? _zones[0].MinBpm : 95;
            int z3 = _zones.Count > 1 ? _zones[1].MinBpm : z2 + 19;
            // Extends zone 1 below the first threshold by the gap to the second, at least 10 and
            // never below 30. Thresholds 120 and 140 give 100, and with no zones 95 and 114 give
            // 76.
            double z1Floor = Math.Max(30, z2 - Math.Max(10, z3 - z2));
            var zLo = new double[HeartRateZones.Count]; var zHi = new double[HeartRateZones.Count];
            for (int i = 0; i < HeartRateZones.Count; i++)
            {
                // Entry i of the zone list is the lower bound of zone i+1, as in
                // HeartRateZones.Compute, so zone i starts at entry i (zone 1 at the floor above)
                // and ends at entry i+1, and the last zone ends at max HR.
                zLo[i] = i > 0 && i < _zones.Count ? _zones[i].MinBpm : z1Floor;
                zHi[i] = i + 1 < _zones.Count ? _zones[i + 1].MinBpm : _maxHr;
            }
            double seg = 48;
            // At or below the floor a value maps to 150. Otherwise the first zone whose upper edge
            // exceeds it gets the value, clamped to 0..1 within that zone, and the last zone
            // absorbs anything above max HR. For example, index 2 spanning 130–150 with v = 140
            // gives 150 + 48 × 2.5 = 270.
            Func<double, double> mapAngle = v =>
            {
                if (v <= zLo[0]) return 150;
                for (int i = 0; i < HeartRateZones.Count; i++) if (v < zHi[i] || i == HeartRateZones.Count - 1)
                    return 150 + seg * (i + Math.Max(0, Math.Min(1, (v - zLo[i]) / Math.Max(1, zHi[i] - zLo[i]))));
                return 390;
            };
            // Each segment is inset 1° at both ends, leaving 2° gaps, and is drawn faintly in its
            // zone's colour.
            for (int i = 0; i < HeartRateZones.Count; i++)
                DrawArc(dc, cx, cy, r, 150 + seg * i + 1, 150 + seg * (i + 1) - 1,
                    new Pen(BrushOf(WithAlpha(ZoneColor(i), 70)), 14));
            // With no reading the live arc is omitted; otherwise it spans at least 2°, so a value
            // at the floor stays visible.
            if (_hr > 0)
                DrawArc(dc, cx, cy, r, 150, Math.Max(152, mapAngle(_hr)), new Pen(BrushOf(_color), 14));
            var tickPen = new Pen(BrushOf(WithAlpha(txt, 51)), 1); tickPen.Freeze();
            // Draws 25 ticks every 10° across the 240° sweep, with every fourth one longer.
            for (int i = 0; i <= 24; i++)
            {
                double a = (150 + 240.0 * i / 24) * Math.PI / 180;
                double r1 = r - 14, r2 = r - (i % 4 == 0 ? 24 : 19);
                dc.DrawLine(tickPen, new Point(cx + r1 * Math.Cos(a), cy + r1 * Math.Sin(a)), new Point(cx + r2 * Math.Cos(a), cy + r2 * Math.Sin(a)));
            }
            string n = _hr > 0 ? _hr.ToString(CultureInfo.InvariantCulture) : "--";
            // The number scales with the radius up to 78, and the "--" placeholder is dimmed.
            var num = Text(n, Math.Min(78, r * 0.62), _hr > 0 ? txt : WithAlpha(txt, 110), display, FontWeights.Bold);
            dc.DrawText(num, new Point(cx - num.Width / 2, cy - num.Height / 2 - 6));
            var bpm = Text("BPM", 14, Accent, body, FontWeights.SemiBold);
            dc.DrawText(bpm, new Point(cx - bpm.Width / 2, cy + num.Height / 2 - 8));
            // The zone number and the upper-cased name appear only with a live reading and a
            // positive zone.
            string zoneText = _hr > 0 && _zone > 0
                ? Loc.F("hr_zone_fmt", _zone) + " · " + _zoneName.ToUpper(Loc.Culture)
                : _zoneName;
            var zone = Text(zoneText, 15, _hr > 0 ? _color : WithAlpha(txt, 150), body, FontWeights.SemiBold);
            zone.MaxTextWidth = Math.Max(10, W - 8); zone.MaxLineCount = 1; zone.Trimming = TextTrimming.CharacterEllipsis;
            // Centres using the trimmed width, so long labels stay inside the control.
            dc.DrawText(zone, new Point(cx - Math.Min(zone.Width, W - 8) / 2, cy + r * 0.62));
            if (_subtitle.Length > 0)
            {
                var sub = Text(_subtitle, 13, WithAlpha(txt, 150), body, FontWeights.Normal);
                // The y position is clamped so the subtitle stays above the bottom edge.
                dc.DrawText(sub, new Point(cx - sub.Width / 2, Math.Min(H - sub.Height - 2, cy + r * 0.62 + 24)));
            }
        }

        private static void DrawArc(DrawingContext dc, double cx, double cy, double r, double fromDeg, double toDeg, Pen pen)
        {
            if (toDeg <= fromDeg) return;
            double a1 = fromDeg * Math.PI / 180, a2 = toDeg * Math.PI / 180;
            var p1 = new Point(cx + r * Math.Cos(a1), cy + r * Math.Sin(a1));
            var p2 = new Point(cx + r * Math.Cos(a2), cy + r * Math.Sin(a2));
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(p1, false, false);
                // Two endpoints allow two arcs, so the large-arc flag is set for sweeps over 180°.
                // Clockwise on WPF's downward y axis matches increasing angles.
                ctx.ArcTo(p2, new Size(r, r), 0, toDeg - fromDeg > 180, SweepDirection.Clockwise, true, false);
            }
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }
    }
}
