/*
 * Draws a lap map as a WPF element. BuildModel turns each session sample into a world point in
 * _world, with NaN where a sample cannot be placed. It tries recorded coordinates first, then a
 * track rebuilt from yaw and speed on the fastest clean lap, and finally a circle driven by
 * relative lap position. EnsureTransform fits the oriented outline to the control and caches its
 * frozen geometry. EnsureLapGeometry caches one geometry per heart-rate zone for the lap that
 * holds the cursor. OnRender draws these layers, and a left click or drag picks the nearest
 * sample, moves the cursor and raises PointPicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.UI
{
    /// <summary>
    /// Mappa del giro: traccia del circuito con il grafico cardiaco sovrapposto sul tracciato
    /// e puntino corrente. Il giro selezionato è disegnato con una geometria per zona,
    /// ricostruita solo quando cambia giro, zone o trasformazione.
    /// </summary>
    public sealed class TrackMapView : FrameworkElement
    {
        /// <summary>
        /// Records which builder produced the model; None means OnRender shows only the note text
        /// and Pick ignores clicks.
        /// </summary>
        private enum MapMode { None, Coordinates, Reconstructed, Schematic }

        /// <summary>
        /// Margin on every side, in device-independent pixels, left free by EnsureTransform when it
        /// fits the track.
        /// </summary>
        private const double Padding = 26.0;

        private static readonly Typeface UiTypeface = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        private static readonly Typeface UiTypefaceBold = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        // Indice del colore "non registrato" nella tavolozza per-zona.
        private const int GrayIndex = 6;

        /// <summary>
        /// Raised with the new sample index only when a click or drag changes the cursor; setting
        /// CursorIndex does not raise it.
        /// </summary>
        public event Action<int> PointPicked;

        private SessionData _data;
        /// <summary>
        /// Defaults built from 190 until SetZones supplies a list with the expected count.
        /// </summary>
        private IList<HeartRateZoneSetting> _zones = HeartRateZones.CreateDefault(190);
        private bool _mirror;
        /// <summary>
        /// Kept in 0..3 as quarter turns, applied by Orient.
        /// </summary>
        private int _rotation;
        /// <summary>
        /// -1 means no cursor, so no lap is highlighted and no dot is drawn.
        /// </summary>
        private int _cursor = -1;

        // Modello, in coordinate mondo e all'indice del campione.
        private MapMode _mode = MapMode.None;
        /// <summary>
        /// One entry per session sample, indexed like the SessionData lists; NaN points are skipped
        /// by drawing and picking.
        /// </summary>
        private Point[] _world = new Point[0];
        /// <summary>
        /// Track outline in world coordinates; coordinate mode may split it into several polylines,
        /// the other modes produce one.
        /// </summary>
        private List<List<Point>> _baseFigures = new List<List<Point>>();
        /// <summary>
        /// True for the reconstructed and schematic loops, so their outline closes back to the
        /// first point.
        /// </summary>
        private bool _baseClosed;
        private Point? _startFinish;
        private string _note = "";

        private List<LapStat> _laps = new List<LapStat>();
        /// <summary>
        /// int.MinValue never equals a real lap index (those are -1 or more), so setting it forces
        /// EnsureLapGeometry to rebuild.
        /// </summary>
        private int _lapCacheIndex = int.MinValue;

        // Cache della scala di fit (invalidata al cambio specchio/rotazione o dimensioni).
        private bool _transformValid;
        private Size _transformSize;
        /// <summary>
        /// Fit parameters for ToScreen: screen = (oriented - min) * scale + offset.
        /// </summary>
        private double _minX, _minY, _scale, _offX, _offY;
        private Geometry _baseGeometry;

        // Una geometria per zona per il giro selezionato (l'ultimo indice: FC non registrata).
        private Geometry[] _lapGeometries;
        /// <summary>
        /// Indices other than GrayIndex hold zone colours; each pen is a frozen 4 px round-capped
        /// stroke over the same brush.
        /// </summary>
        private SolidColorBrush[] _zoneBrushes;
        private Pen[] _zonePens;
        /// <summary>
        /// True from left button down until release or capture loss, so mouse moves keep picking
        /// while dragging.
        /// </summary>
        private bool _picking;

        public TrackMapView()
        {
            // Keeps thick strokes and the halo of the cursor dot from painting outside the
            // control.
            ClipToBounds = true;
            SnapsToDevicePixels = true;
            Cursor = Cursors.Hand;
            // Brushes exist before the first render, so _zonePens and _zoneBrushes are never null
            // in OnRender.
            BuildZoneBrushes();
        }

        public bool Mirror
        {
            get { return _mirror; }
            // Orient depends on the mirror flag, so the cached fit and both geometries must be
            // rebuilt.
            set { if (_mirror != value) { _mirror = value; InvalidateTransform(); } }
        }

        public int Rotation
        {
            get { return _rotation; }
            // Wraps any integer into 0..3, including negatives: -1 gives ((-1 % 4) + 4) % 4 = 3,
            // and 5 gives 1.
            set { int r = ((value % 4) + 4) % 4; if (_rotation != r) { _rotation = r; InvalidateTransform(); } }
        }

        public int CursorIndex
        {
            get { return _cursor; }
            // Clamped to [-1, Count - 1], and always -1 without data; e.g. Count 100 and value 250
            // give 99. It redraws even when unchanged.
            set { _cursor = _data == null ? -1 : Math.Max(-1, Math.Min(_data.Count - 1, value)); InvalidateVisual(); }
        }

        public void SetData(SessionData data)
        {
            _data = data;
            // The model is rebuilt for every call, even with the same instance.
            BuildModel();
            // A cursor that still fits the new sample count is kept; otherwise it is cleared.
            if (_data == null || _cursor >= _data.Count) _cursor = -1;
            InvalidateTransform();
        }

        public void SetZones(IList<HeartRateZoneSetting> zones)
        {
            // A list with the wrong number of entries, or null, falls back to the defaults rather
            // than being partly used.
            _zones = zones != null && zones.Count == HeartRateZones.Count ? zones : HeartRateZones.CreateDefault(190);
            BuildZoneBrushes();
            // Lap segments are split and coloured by zone, so the cached lap geometry is stale
            // after a zone change.
            _lapCacheIndex = int.MinValue;
            InvalidateVisual();
        }

        private void InvalidateTransform()
        {
            _transformValid = false;
            // Lap geometry is stored in screen coordinates, so any change to the fit also
            // invalidates it.
            _lapCacheIndex = int.MinValue;
            InvalidateVisual();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Scale and offsets depend on the actual size, so a resize needs a new fit.
            InvalidateTransform();
        }

        private void BuildZoneBrushes()
        {
            // Seven slots: the zone colours plus the fixed gray at GrayIndex used for samples
            // without heart rate.
            int count = 7;
            _zoneBrushes = new SolidColorBrush[count];
            _zonePens = new Pen[count];
            for (int i = 0; i < count; i++)
            {
                var brush = new SolidColorBrush(i == GrayIndex
                    ? Color.FromRgb(144, 144, 144)
                    : HeartRateZones.ColorOrDefault(HeartRateZones.ColorOf(_zones, i), Colors.Gray));
                // Frozen brushes and pens can be shared across renders without change tracking.
                brush.Freeze();
                _zoneBrushes[i] = brush;
                var pen = new Pen(brush, 4.0) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                pen.Freeze();
                _zonePens[i] = pen;
            }
        }

        private void BuildModel()
        {
            // Every piece of model state is reset first, so nothing from the previous session
            // survives a failed or partial build.
            _mode = MapMode.None;
            _baseFigures = new List<List<Point>>();
            _baseClosed = false;
            _startFinish = null;
            _note = "";
            _laps = new List<LapStat>();
            _lapCacheIndex = int.MinValue;

            var data = _data;
            // With fewer than two samples there is no path to draw; only the message is kept.
            if (data == null || data.Count < 2)
            {
                _world = new Point[0];
                _note = data == null ? Loc.T("chart_select") : Loc.T("chart_no_data");
                return;
            }

            _world = new Point[data.Count];
            // Starts all samples as NaN; each builder fills the ones it can place.
            for (int i = 0; i < _world.Length; i++) _world[i] = new Point(double.NaN, double.NaN);
            _laps = data.ComputeLapStats();

            try
            {
                // Coordinate registrate se ci sono, altrimenti ricostruzione dal giro,
                // infine lo schema circolare sulla posizione relativa.
                if (data.HasCoordinates && BuildFromCoordinates()) return;
                if (BuildReconstructed()) return;
                BuildSchematic();
            }
            catch (Exception e)
            {
                // Any exception from a builder turns the map off with a message instead of
                // propagating to the UI.
                PluginLog.Warn("Track map not available: " + e.Message);
                _mode = MapMode.None;
                _baseFigures.Clear();
                _note = Loc.T("map_draw_failed");
            }
        }

        /// <summary>Traiettoria dalle coordinate registrate: i due assi con l'escursione maggiore.</summary>
        private bool BuildFromCoordinates()
        {
            var data = _data;
            // The three coordinate axes; the two with the widest spread become the map plane.
            var raw = new[] { data.X, data.Y, data.Z };
            var ranges = new double[3];
            for (int a = 0; a < 3; a++)
            {
                double min = double.MaxValue, max = double.MinValue;
                foreach (float value in raw[a]) if (!float.IsNaN(value)) { if (value < min) min = value; if (value > max) max = value; }
                // An axis with no valid values gets a range of 0 because max stays below min.
                ranges[a] = max >= min ? max - min : 0.0;
            }
            // Axis indices sorted by range, widest first; the narrowest axis is dropped.
            int[] order = new[] { 0, 1, 2 }.OrderByDescending(a => ranges[a]).ToArray();
            // If the second widest axis spans less than 1 unit, the path is nearly a line and this
            // mode gives up.
            if (ranges[order[1]] < 1.0) return false;

            // Keeps the axes in their original order; e.g. ranges X 800, Y 3, Z 600 give order [0,
            // 2, 1], so u = X and v = Z.
            int c1 = Math.Min(order[0], order[1]), c2 = Math.Max(order[0], order[1]);
            List<float> u = raw[c1], v = raw[c2];
            int valid = 0;
            for (int i = 0; i < data.Count; i++)
            {
                if (!float.IsNaN(u[i]) && !float.IsNaN(v[i]))
                {
                    _world[i] = new Point(u[i], v[i]);
                    valid++;
                }
            }
            // Fewer than 20 placeable samples is too little to trust.
            if (valid < 20) return false;

            // Collects the sizes of moving steps only (over 0.01) to estimate a typical spacing.
            var steps = new List<double>();
            for (int i = 1; i < data.Count; i++)
            {
                if (IsNaN(_world[i]) || IsNaN(_world[i - 1])) continue;
                double d = Distance(_world[i], _world[i - 1]);
                if (d > 0.01) steps.Add(d);
            }
            steps.Sort();
            double median = steps.Count > 0 ? steps[steps.Count / 2] : 1.0;
            // Jumps beyond this split the outline; e.g. a median of 2 gives max(50, 30) = 50, and
            // a median of 5 gives 75.
            double gap = Math.Max(50.0, median * 15.0);

            List<Point> current = null;
            var previous = new Point(double.NaN, double.NaN);
            for (int i = 0; i < data.Count; i++)
            {
                Point p = _world[i];
                if (IsNaN(p)) { current = null; continue; }   // i buchi spezzano la figura
                // A jump larger than gap starts a new figure, so the outline has no straight line
                // across a teleport.
                if (current != null && Distance(p, previous) > gap) current = null;
                if (current == null)
                {
                    current = new List<Point>();
                    _baseFigures.Add(current);
                    current.Add(p);
                    previous = p;
                }
                else if (Distance(p, previous) >= 0.5)
                {
                    current.Add(p);
                    previous = p;
                }
            }
            // A figure needs two points to be stroked.
            _baseFigures.RemoveAll(f => f.Count < 2);

            for (int i = 1; i < data.Count; i++)
            {
                // Start/finish is the first lap change outside the pit that has a valid point.
                if (data.Lap[i] != data.Lap[i - 1] && data.Pit[i] == 0 && !IsNaN(_world[i]))
                {
                    _startFinish = _world[i];
                    break;
                }
            }
            _mode = MapMode.Coordinates;
            // Succeeds only if at least one figure survived the filtering above.
            return _baseFigures.Count > 0;
        }

        /// <summary>
        /// Circuito ricostruito integrando yaw, velocità e tempo sul giro completo più veloce;
        /// i campioni vengono poi collocati per posizione relativa sul tracciato.
        /// </summary>
        private bool BuildReconstructed()
        {
            var data = _data;
            int yawSamples = 0;
            // Collects count, range and peak magnitude of yaw to decide whether it is usable and
            // in what unit.
            double yawMin = double.MaxValue, yawMax = double.MinValue, maxAbs = 0.0;
            foreach (float v in data.Yaw)
            {
                if (float.IsNaN(v)) continue;
                yawSamples++;
                if (v < yawMin) yawMin = v;
                if (v > yawMax) yawMax = v;
                maxAbs = Math.Max(maxAbs, Math.Abs(v));
            }
            // Needs at least 40 yaw samples that actually vary.
            if (yawSamples < 40 || yawMax - yawMin < 0.5) return false;

            // L'unità del yaw la tradisce l'ampiezza: gradi, oppure radianti se è in ±π.
            double toRad = maxAbs <= 3.3 ? 1.0 : Math.PI / 180.0;

            LapStat best = null;
            foreach (LapStat s in _laps)
            {
                // Partial laps and laps with fewer than 41 samples cannot give a full circuit.
                if (s.Partial || s.EndIndex - s.StartIndex < 40) continue;
                bool driving = true;
                int lapYawSamples = 0;
                // Start reversed (1 and 0) so the loop finds the lowest and highest Pos in the
                // lap.
                float lo = 1f, hi = 0f;
                for (int i = s.StartIndex; i <= s.EndIndex; i++)
                {
                    if (data.Pit[i] != 0) { driving = false; break; }
                    if (!float.IsNaN(data.Yaw[i])) lapYawSamples++;
                    lo = Math.Min(lo, data.Pos[i]);
                    hi = Math.Max(hi, data.Pos[i]);
                }
                int samples = s.EndIndex - s.StartIndex + 1;
                // A candidate lap must stay out of the pit, have yaw on at least 90% of samples
                // (180 of 200), and reach Pos 0.08 or below and 0.92 or above.
                if (!driving || lapYawSamples < samples * 0.9 || lo > 0.08 || hi < 0.92) continue;
                // Among the valid laps, the shortest DurationSec wins.
                if (best == null || s.DurationSec < best.DurationSec) best = s;
            }
            if (best == null) return false;

            var points = new List<Point>();
            var keys = new List<double>();
            double x = 0, y = 0;
            double prevTh = double.NaN;
            double traveled = 0.0;
            var cumulative = new List<double>();
            for (int i = best.StartIndex; i <= best.EndIndex; i++)
            {
                float yaw = data.Yaw[i];
                // A missing yaw reuses the last heading; before the first heading the sample is
                // skipped entirely.
                double th = float.IsNaN(yaw) ? prevTh : yaw * toRad;
                if (double.IsNaN(th)) continue;
                if (points.Count > 0)
                {
                    // The time step is clamped to [0, 1], so a gap or a backward time jump cannot
                    // add a long stretch.
                    double dt = Math.Max(0.0, Math.Min(1.0, data.T[i] - data.T[i - 1]));
                    // Trapezoid rule: average of the two speeds, divided by 3.6, times dt; e.g.
                    // 180 and 184 with dt 0.05 give 182 / 3.6 × 0.05 ≈ 2.53.
                    double d = (data.Speed[i] + data.Speed[i - 1]) / 2.0 / 3.6 * dt;
                    // Heading 0 points along +y and grows toward +x, hence sin for x and cos for
                    // y.
                    x += d * Math.Sin(th);
                    y += d * Math.Cos(th);
                    traveled += d;
                }
                prevTh = th;
                points.Add(new Point(x, y));
                keys.Add(data.Pos[i]);
                cumulative.Add(traveled);
            }
            // A rebuilt lap shorter than 40 points or 200 units of distance is rejected.
            if (points.Count < 40 || traveled < 200.0) return false;

            // L'errore di chiusura (ultimo punto contro il primo) si spalma lungo il
            // tracciato, così l'anello non resta aperto.
            Vector gap = points[points.Count - 1] - points[0];
            if (gap.Length > traveled * 0.35) return false;   // quasi certamente dati incoerenti
            for (int i = 0; i < points.Count; i++)
            {
                // The correction grows with distance travelled: the first point stays, the last
                // lands on the first. E.g. traveled 4000, gap (40, -20), a point at 1000 has f =
                // 0.25 and moves by (-10, +5).
                double f = cumulative[i] / traveled;
                points[i] = new Point(points[i].X - gap.X * f, points[i].Y - gap.Y * f);
            }

            // I primi campioni ancora oltre il traguardo (pos > 0.98) passano a chiave negativa;
            // si tengono solo chiavi strettamente crescenti.
            var sortedKeys = new List<double>();
            var sortedPts = new List<Point>();
            for (int i = 0; i < points.Count; i++)
            {
                double pos = keys[i];
                // E.g. Pos 0.995 in the first half becomes -0.005, so it sorts before the samples
                // past the line.
                if (pos > 0.98 && i < points.Count / 2) pos -= 1.0;
                // Repeated or backward keys are dropped so Lookup's binary search sees strictly
                // increasing keys.
                if (sortedKeys.Count > 0 && pos <= sortedKeys[sortedKeys.Count - 1]) continue;
                sortedKeys.Add(pos);
                sortedPts.Add(points[i]);
            }
            if (sortedKeys.Count < 20) return false;

            // Every sample of every lap is placed on this one rebuilt line by its Pos, so all laps
            // share the fastest lap's shape.
            for (int i = 0; i < data.Count; i++) _world[i] = Lookup(sortedKeys, sortedPts, data.Pos[i]);
            _baseFigures.Add(new List<Point>(sortedPts));
            _baseClosed = true;
            // Position 0 on the line marks start/finish.
            _startFinish = Lookup(sortedKeys, sortedPts, 0.0);
            _mode = MapMode.Reconstructed;
            _note = Loc.T("map_reconstructed");
            return true;
        }

        /// <summary>Punto del tracciato per la posizione relativa del giro.</summary>
        private static Point Lookup(List<double> keys, List<Point> pts, double pos)
        {
            int n = keys.Count;
            // Wrap-around: a position below the first key belongs after the last key.
            if (pos < keys[0]) pos += 1.0;   // siamo nel tratto che attraversa il traguardo
            if (pos >= keys[n - 1])
            {
                // The gap across the line from the last key to the first key plus one; e.g.
                // keys[0] 0.002 and last 0.996 give span 0.006, so pos 0.999 gives f = 0.5.
                double span = keys[0] + 1.0 - keys[n - 1];
                double f = span > 1e-6 ? (pos - keys[n - 1]) / span : 0.0;
                f = Math.Max(0.0, Math.Min(1.0, f));
                return Lerp(pts[n - 1], pts[0], f);
            }
            // Binary search keeps keys[lo] <= pos < keys[hi] until the two indices are adjacent.
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (keys[mid] <= pos) lo = mid; else hi = mid;
            }
            double span2 = keys[hi] - keys[lo];
            // The floor on span2 avoids division by zero; t is then clamped to [0, 1].
            double t = (pos - keys[lo]) / Math.Max(1e-9, span2);
            return Lerp(pts[lo], pts[hi], Math.Max(0.0, Math.Min(1.0, t)));
        }

        private void BuildSchematic()
        {
            var data = _data;
            float lowest = 1f, highest = 0f;
            foreach (float p in data.Pos) { lowest = Math.Min(lowest, p); highest = Math.Max(highest, p); }
            // If Pos spans less than 0.2, the samples cannot spread around a circle and the map is
            // turned off.
            if (highest - lowest < 0.2) { _mode = MapMode.None; _note = Loc.T("map_no_position"); return; }

            for (int i = 0; i < data.Count; i++)
            {
                // Pos 0..1 maps to a full turn on a radius-100 circle: 0 gives (0, 100) and 0.25
                // gives (100, 0).
                double ang = data.Pos[i] * 2f * Math.PI;
                _world[i] = new Point(100.0 * Math.Sin(ang), 100.0 * Math.Cos(ang));
            }
            var figure = new List<Point>();
            // A 128-point outline of the same circle, closed through _baseClosed.
            for (int i = 0; i < 128; i++)
            {
                double a = i / 128.0 * 2.0 * Math.PI;
                figure.Add(new Point(100.0 * Math.Sin(a), 100.0 * Math.Cos(a)));
            }
            _baseFigures.Add(figure);
            _baseClosed = true;
            _startFinish = new Point(0.0, 100.0);
            _mode = MapMode.Schematic;
            _note = Loc.T("map_schematic");
        }

        private Point Orient(Point p)
        {
            // Mirroring flips x before rotation; y is negated because screen y grows downward.
            double x = _mirror ? -p.X : p.X;
            double y = -p.Y;   // asse video verso il basso
            switch (_rotation)
            {
                // Each case turns a further quarter clockwise on screen; e.g. with rotation 1 a
                // world point (1, 0) ends at (0, 1), straight down.
                case 1:  return new Point(-y, x);
                case 2:  return new Point(-x, -y);
                case 3:  return new Point(y, -x);
                default: return new Point(x, y);
            }
        }

        private void EnsureTransform()
        {
            var size = new Size(ActualWidth, ActualHeight);
            // The cached fit is reused until invalidated or the actual size changes.
            if (_transformValid && size == _transformSize) return;
            _transformValid = true;
            _transformSize = size;

            // Bounds come from the oriented outline only, not from the individual samples.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var figure in _baseFigures)
                foreach (Point p in figure)
                {
                    Point o = Orient(p);
                    if (o.X < minX) minX = o.X;
                    if (o.Y < minY) minY = o.Y;
                    if (o.X > maxX) maxX = o.X;
                    if (o.Y > maxY) maxY = o.Y;
                }
            // Without any points a unit box is used so the arithmetic below stays finite.
            if (minX > maxX) { minX = minY = 0.0; maxX = maxY = 1.0; }

            // Floors on the spans avoid division by zero for a degenerate outline.
            double spanX = Math.Max(1e-6, maxX - minX);
            double spanY = Math.Max(1e-6, maxY - minY);
            double availableW = Math.Max(10.0, size.Width - Padding * 2);
            // When a note will be shown, 24 px are kept free at the bottom for it; each dimension
            // keeps at least 10 px.
            double availableH = Math.Max(10.0, size.Height - Padding * 2 - (string.IsNullOrEmpty(_note) ? 0 : 24));
            // One scale for both axes keeps the shape undistorted; e.g. 400×300 free and spans
            // 800×400 give min(0.5, 0.75) = 0.5.
            _scale = Math.Min(availableW / spanX, availableH / spanY);
            _minX = minX;
            _minY = minY;
            // Centres the leftover room; continuing the example, offX = 26 + 0 = 26 and offY = 26
            // + (300 - 200) / 2 = 76.
            _offX = Padding + (availableW - spanX * _scale) / 2.0;
            _offY = Padding + (availableH - spanY * _scale) / 2.0;

            var geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                foreach (List<Point> figure in _baseFigures)
                {
                    if (figure.Count < 2) continue;
                    // Figures are stroked but not filled; the loop modes close back to their first
                    // point.
                    ctx.BeginFigure(ToScreen(figure[0]), false, _baseClosed);
                    var points = new List<Point>(figure.Count);
                    for (int i = 1; i < figure.Count; i++) points.Add(ToScreen(figure[i]));
                    ctx.PolyLineTo(points, true, true);
                }
            }
            geometry.Freeze();
            _baseGeometry = geometry;
            // The lap geometry was in the old screen coordinates, so it must be rebuilt too.
            _lapCacheIndex = int.MinValue;
        }

        private Point ToScreen(Point world)
        {
            Point o = Orient(world);
            return new Point((o.X - _minX) * _scale + _offX, (o.Y - _minY) * _scale + _offY);
        }

        private int LapIndexAt(int sample)
        {
            // Linear search; returns the first lap whose inclusive sample range holds the index,
            // or -1.
            for (int i = 0; i < _laps.Count; i++)
                if (sample >= _laps[i].StartIndex && sample <= _laps[i].EndIndex) return i;
            return -1;
        }

        /// <summary>
        /// Ricostruisce le geometrie per zona del giro: grigio senza FC, altrimenti la zona
        /// calcolata dalla FC. I punti a meno di 1,5 px dal precedente vengono saltati.
        /// </summary>
        private void EnsureLapGeometry(int lapIndex)
        {
            // Rebuilt only when the lap index differs from the cached one; the sentinel forces a
            // rebuild.
            if (lapIndex == _lapCacheIndex) return;
            _lapCacheIndex = lapIndex;
            int colors = 7;
            // A fresh all-null array even for -1 or None, so OnRender draws no lap segments in
            // those cases.
            _lapGeometries = new Geometry[colors];
            if (lapIndex < 0 || _mode == MapMode.None) return;

            LapStat stat = _laps[lapIndex];
            var builders = new List<List<Point>>[colors];
            for (int c = 0; c < colors; c++) builders[c] = new List<List<Point>>();

            // A screen jump longer than this breaks the stroke; e.g. a 600×400 control gives
            // max(40, 100) = 100 px.
            double breakAt = Math.Max(40.0, Math.Min(ActualWidth, ActualHeight) * 0.25);
            List<Point> current = null;
            int currentZone = -1;
            var previous = new Point(double.NaN, double.NaN);
            bool previousOk = false;

            for (int i = stat.StartIndex; i <= stat.EndIndex; i++)
            {
                Point world = _world[i];
                // An unplaced sample ends the stroke and leaves no link to the next point.
                if (IsNaN(world)) { current = null; previousOk = false; continue; }
                Point screen = ToScreen(world);

                int hr = _data.Hr[i];
                // A heart rate of zero or less means none was recorded and maps to gray.
                int zone = hr > 0 ? HeartRateZones.Compute(_zones, hr) : GrayIndex;
                if (previousOk && Distance(screen, previous) > breakAt) { current = null; previousOk = false; }
                // A point is kept on a new stroke, on a zone change, after moving at least 1.5 px,
                // or on the final sample of the lap so the line reaches its end.
                if (current == null || zone != currentZone || Distance(screen, previous) >= 1.5 || i >= stat.EndIndex)
                {
                    // Nuovo tratto o cambio zona: riparte dal punto precedente per non lasciare buchi.
                    if (current == null || zone != currentZone)
                    {
                        current = new List<Point>();
                        // The new stroke begins at the last kept point, so adjacent colours meet
                        // with no gap.
                        if (previousOk) current.Add(previous);
                        builders[zone].Add(current);
                        currentZone = zone;
                    }
                    current.Add(screen);
                    previous = screen;
                    previousOk = true;
                }
            }

            for (int c = 0; c < colors; c++)
            {
                if (builders[c].Count == 0) continue;
                var geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    foreach (var figure in builders[c])
                    {
                        // A stroke with a single point (e.g. a zone change right after a break)
                        // has nothing to draw.
                        if (figure.Count < 2) continue;
                        ctx.BeginFigure(figure[0], false, false);
                        // BeginFigure already used the first point, so it is removed before the
                        // rest become the polyline; the builder list is not used afterwards.
                        figure.RemoveAt(0);
                        ctx.PolyLineTo(figure, true, true);
                    }
                }
                geometry.Freeze();
                _lapGeometries[c] = geometry;
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A transparent fill makes the whole area hit-testable, so clicks between strokes
            // still reach the mouse handlers.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            // Below 40 px in either direction only the empty hit area is drawn.
            if (ActualWidth < 40 || ActualHeight < 40) return;

            Color fg = ForegroundColor();
            // FormattedText needs the pixels-per-dip value to measure and render text at the right
            // size.
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var neutral = Frozen(new SolidColorBrush(Color.FromArgb(176, fg.R, fg.G, fg.B)));
            dc.DrawRoundedRectangle(Frozen(new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))),
                Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(64, fg.R, fg.G, fg.B))), 1.0)),
                new Rect(0.5, 0.5, ActualWidth - 1, ActualHeight - 1), 6, 6);

            if (_mode == MapMode.None || _baseFigures.Count == 0)
            {
                // With no model, the stored reason is centred in the control, or a generic message
                // if there is none.
                FormattedText ft = Text(string.IsNullOrEmpty(_note) ? Loc.T("map_unavailable") : _note, 13, neutral, false, dpi);
                ft.MaxTextWidth = Math.Max(50.0, ActualWidth - 40);
                ft.TextAlignment = TextAlignment.Center;
                dc.DrawText(ft, new Point(20, (ActualHeight - ft.Height) / 2.0));
                return;
            }

            // Must run before any ToScreen call or use of _baseGeometry below.
            EnsureTransform();
            // A 12 px dark shadow and a 9 px gray casing sit under the 4 px zone strokes, giving
            // the look of a road.
            var basePen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(85, 0, 0, 0))), 12.0)
                { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            var casing = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(112, 158, 158, 158))), 9.0)
                { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            dc.DrawGeometry(null, basePen, _baseGeometry);
            dc.DrawGeometry(null, casing, _baseGeometry);

            // Giro selezionato, tratto per tratto nel colore della sua zona.
            int lapIndex = _cursor >= 0 ? LapIndexAt(_cursor) : -1;
            EnsureLapGeometry(lapIndex);
            if (_lapGeometries != null)
            {
                for (int c = 0; c < _lapGeometries.Length; c++)
                    if (_lapGeometries[c] != null) dc.DrawGeometry(null, _zonePens[c], _lapGeometries[c]);
            }

            if (_startFinish != null)
            {
                Point pos = ToScreen(_startFinish.Value);
                DrawCheckered(dc, pos);
                FormattedText label = Text("S/F", 10.5, Frozen(new SolidColorBrush(fg)), true, dpi);
                dc.DrawText(label, new Point(pos.X + 9, pos.Y - label.Height - 2));
            }

            // Puntino corrente, nel colore della zona di FC di quel campione.
            int cur = NearestValid(_cursor);
            if (cur >= 0)
            {
                Point c = ToScreen(_world[cur]);
                int hr = _data.Hr[cur];
                SolidColorBrush brush = _zoneBrushes[hr > 0 ? HeartRateZones.Compute(_zones, hr) : GrayIndex];
                Color bc = brush.Color;
                // Layers: a translucent halo of radius 14, a filled dot with a white rim, then a
                // thin dark outer ring.
                dc.DrawEllipse(Frozen(new SolidColorBrush(Color.FromArgb(85, bc.R, bc.G, bc.B))), null, c, 14, 14);
                dc.DrawEllipse(brush, Frozen(new Pen(Brushes.White, 2.5)), c, 7.5, 7.5);
                dc.DrawEllipse(null, Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0))), 1.0)), c, 9.5, 9.5);
            }

            if (!string.IsNullOrEmpty(_note))
            {
                // Drawn at the bottom left, in the 24 px that EnsureTransform kept free.
                FormattedText ft = Text(_note, 11, neutral, false, dpi);
                ft.MaxTextWidth = Math.Max(50.0, ActualWidth - 16);
                dc.DrawText(ft, new Point(8, ActualHeight - ft.Height - 6));
            }
            if (lapIndex >= 0)
            {
                LapStat s = _laps[lapIndex];
                // Lap text and heart-rate text come from the LapStat of the highlighted lap and
                // are drawn at the top left.
                FormattedText ft = Text(s.LapText + "  ·  " + s.HrText + " " + Loc.T("bpm"), 12, Frozen(new SolidColorBrush(fg)), true, dpi);
                dc.DrawText(ft, new Point(10, 8));
            }
        }

        private static void DrawCheckered(DrawingContext dc, Point center)
        {
            // A 14 px white square centred on the point, with 4×4 cells of 3.5 px, black where row
            // + column is even.
            var origin = new Point(center.X - 7, center.Y - 7);
            dc.DrawRectangle(Brushes.White, new Pen(Brushes.Black, 1.0), new Rect(origin, new Size(14, 14)));
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    if ((r + c) % 2 == 0)
                        dc.DrawRectangle(Brushes.Black, null, new Rect(origin.X + c * 3.5, origin.Y + r * 3.5, 3.5, 3.5));
        }

        private int NearestValid(int index)
        {
            // Without data or with an out-of-range index there is no dot.
            if (_data == null || index < 0 || index >= _world.Length) return -1;
            if (!IsNaN(_world[index])) return index;
            // Searches outward up to 40 samples, the earlier side first at each distance; e.g.
            // index 100 with 97 and 103 valid returns 97 at step 3.
            for (int step = 1; step <= 40; step++)
            {
                if (index - step >= 0 && !IsNaN(_world[index - step])) return index - step;
                if (index + step < _world.Length && !IsNaN(_world[index + step])) return index + step;
            }
            return -1;
        }

        /// <summary>
        /// Campione cliccato: il più vicino entro 16 px, cercato prima nel giro corrente
        /// e poi in tutta la sessione.
        /// </summary>
        private void Pick(Point mouse)
        {
            // Clicks do nothing while no map is shown.
            if (_mode == MapMode.None || _data == null || _world.Length == 0) return;
            // Picking compares screen positions, so the fit must be current.
            EnsureTransform();

            int best = -1;
            // Only samples within 16 px of the mouse count.
            double bestDist = 16;
            int lapIndex = _cursor >= 0 ? LapIndexAt(_cursor) : -1;
            if (lapIndex >= 0)
            {
                LapStat stat = _laps[lapIndex];
                // The current lap is searched first so that, where laps overlap on the map, the
                // pick stays on the same lap.
                best = NearestInRange(mouse, stat.StartIndex, stat.EndIndex, ref bestDist);
            }
            if (best < 0)
            {
                // The radius is reset because the lap search may have narrowed it without finding
                // a match.
                bestDist = 16;
                best = NearestInRange(mouse, 0, _world.Length - 1, ref bestDist);
            }
            // An unchanged pick neither redraws nor raises the event.
            if (best < 0 || best == _cursor) return;
            _cursor = best;
            InvalidateVisual();
            PointPicked?.Invoke(best);
        }

        private int NearestInRange(Point mouse, int start, int end, ref double bestDist)
        {
            int best = -1;
            for (int i = start; i <= end; i++)
            {
                Point world = _world[i];
                if (IsNaN(world)) continue;
                double d = Distance(ToScreen(world), mouse);
                // Only strictly closer samples replace the best, so ties keep the lower index; -1
                // is returned if none beats the starting radius.
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _picking = true;
            // Capture keeps mouse moves coming while dragging outside the control.
            CaptureMouse();
            Pick(e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Each move with the button still down re-picks, so dragging scrubs the cursor along
            // the track.
            if (_picking && e.LeftButton == MouseButtonState.Pressed) Pick(e.GetPosition(this));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            _picking = false;
            // Releasing capture also triggers OnLostMouseCapture, which clears _picking again.
            ReleaseMouseCapture();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Also covers capture taken away by the system, so a later move cannot keep picking.
            _picking = false;
        }

        /// <summary>Colore del testo ereditato (o bianco se ignoto).</summary>
        private Color ForegroundColor()
        {
            // A non-solid foreground brush or none at all falls back to white.
            var solid = TextElement.GetForeground(this) as SolidColorBrush;
            return solid == null ? Colors.White : solid.Color;
        }

        private static bool IsNaN(Point p) => double.IsNaN(p.X) || double.IsNaN(p.Y);
        private static double Distance(Point a, Point b) { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }
        private static Point Lerp(Point a, Point b, double t) => new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        /// <summary>
        /// Freezes the object and returns it, so brushes and pens can be built and frozen inline.
        /// </summary>
        private static T Frozen<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }

        /// <summary>
        /// A null string is drawn as empty text.
        /// </summary>
        private static FormattedText Text(string text, double size, Brush brush, bool bold, double dpi)
            => new FormattedText(text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                bold ? UiTypefaceBold : UiTypeface, size, brush, dpi);
    }
}
