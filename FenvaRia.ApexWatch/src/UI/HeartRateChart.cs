/*
 * Draws one session's heart-rate trace against time in seconds, with the line coloured by zone
 * over translucent zone bands, plus grid, lap separators, pit strips, a cursor and a tooltip. The
 * control also lets the user move the cursor, pan, zoom with the wheel and step with the keyboard.
 * SetData computes the Y range and turns raw readings into vertex segments. EnsureCache turns the
 * visible part of those segments into one frozen geometry per zone, plus the pit rectangles, and
 * keeps them until the plot size or the view window changes. OnRender draws everything in layers.
 * TimeToX and XToTime map between seconds and pixels through the shared _viewStart/_viewEnd
 * window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.UI
{
    /// <summary>
    /// Renders entirely in OnRender with no child visuals, so every layer, hit area and text label
    /// is drawn by hand.
    /// </summary>
    public sealed class HeartRateChart : FrameworkElement
    {
        /// <summary>
        /// Candidate tick spacings in seconds. OnRender takes the first one that leaves at least 80
        /// px between ticks, or the last entry when none does.
        /// </summary>
        private static readonly double[] TimeSteps = { 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200 };
        /// <summary>
        /// Candidate gridline spacings in bpm. OnRender takes the first one that gives at most 8
        /// intervals. For a 60..180 range: 120/5=24, 120/10=12, 120/20=6, so it picks 20.
        /// </summary>
        private static readonly int[] BpmSteps = { 5, 10, 20, 25, 50 };

        /// <summary>
        /// The margins leave room for Y labels on the left, lap labels above and time labels below
        /// the plot.
        /// </summary>
        private const double MarginLeft = 44;
        private const double MarginRight = 12;
        private const double MarginTop = 22;
        private const double MarginBottom = 24;
        /// <summary>
        /// Smallest zoom window in seconds. A session shorter than this is always shown whole.
        /// </summary>
        private const double MinSpanSeconds = 20;
        /// <summary>
        /// Slot 6 of the seven brush and pen arrays gets a fixed gray instead of a colour from the
        /// zone settings.
        /// </summary>
        private const int GrayIndex = 6;

        private static readonly Typeface UiTypeface = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        private static readonly Typeface UiTypefaceBold = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        /// <summary>
        /// Raised with the new sample index after mouse or keyboard cursor moves. SetCursor called
        /// from outside does not raise it.
        /// </summary>
        public event Action<int> CursorMoved;

        private SessionData _data;
        /// <summary>
        /// Used until SetZones supplies a list of exactly HeartRateZones.Count entries.
        /// </summary>
        private IList<HeartRateZoneSetting> _zones = HeartRateZones.CreateDefault(190);
        /// <summary>
        /// -1 means no cursor. Otherwise this is a sample index into _data.
        /// </summary>
        private int _cursor = -1;
        /// <summary>
        /// The visible window, in seconds of session time. ApplyView keeps it inside 0..Duration.
        /// </summary>
        private double _viewStart;   // seconds
        private double _viewEnd = 1; // seconds
        /// <summary>
        /// Y range in bpm. ComputeYRange falls back to 60..180 when there is no positive reading.
        /// </summary>
        private double _yMin = 60;
        private double _yMax = 180;

        // precomputed HR series (line breaks across records with no reading) and theme brushes
        private List<List<HrVertex>> _series = new List<List<HrVertex>>();
        /// <summary>
        /// These three arrays are indexed by zone number 0..6 and are rebuilt together by
        /// BuildZoneBrushes.
        /// </summary>
        private SolidColorBrush[] _zoneBrushes;
        private Pen[] _zonePens;
        private SolidColorBrush[] _bandBrushes;

        // static-scene cache (signal segments, pit rectangles) for the current view and plot size
        private Geometry[] _lineGeometries;
        /// <summary>
        /// Pit strips in pixel coordinates, valid only for the cache key below.
        /// </summary>
        private List<Rect> _pitRects;
        /// <summary>
        /// Cache key: EnsureCache rebuilds when any of these differ from the current plot and view,
        /// or when _cacheValid is cleared.
        /// </summary>
        private Rect _cachePlot;
        private double _cacheStart = double.NaN, _cacheEnd = double.NaN;
        private bool _cacheValid;

        // pan state
        private bool _dragging;
        /// <summary>
        /// Set once the pointer has moved 4 px horizontally, which tells a click apart from a pan.
        /// </summary>
        private bool _dragMoved;
        private Point _dragStart;
        /// <summary>
        /// View at the moment of the press. Pan offsets are applied to these rather than added up
        /// move by move, so the pan never drifts.
        /// </summary>
        private double _dragViewStart, _dragViewEnd;

        /// <summary>
        /// Focusable is needed for OnKeyDown to receive keys. The focus rectangle is hidden and
        /// drawing is clipped to the element.
        /// </summary>
        public HeartRateChart()
        {
            Focusable = true;
            FocusVisualStyle = null;
            ClipToBounds = true;
            SnapsToDevicePixels = true;
            Cursor = System.Windows.Input.Cursors.Cross;
            // Builds brushes from the default zones so the first render has them before any
            // SetZones call.
            BuildZoneBrushes();
        }

        public SessionData Data => _data;
        public int CursorIndex => _cursor;
        /// <summary>
        /// Compares against the full 0..Duration window with a 0.01 s tolerance.
        /// </summary>
        public bool IsZoomed => _data != null && (_viewStart > 0.01 || _viewEnd < Duration - 0.01);

        /// <summary>
        /// The last sample's time, at least 1. It is 1 for fewer than two samples, so spans used as
        /// divisors never reach zero.
        /// </summary>
        private double Duration => _data != null && _data.Count > 1 ? Math.Max(1.0, _data.T[_data.Count - 1]) : 1.0;

        /// <summary>
        /// Swaps in new data. The view is reset unless keepView is set; when kept, a view that
        /// showed the whole old session is widened to the whole new one, and a zoomed view is kept
        /// and clamped to the new duration.
        /// </summary>
        public void SetData(SessionData data, bool keepView)
        {
            // Captured before _data changes, because IsZoomed and Duration read the current data.
            bool wasFull = !IsZoomed;
            double oldStart = _viewStart, oldEnd = _viewEnd;
            _data = data;
            ComputeYRange();
            BuildSeries();
            if (!keepView || data == null)
            {
                _cursor = -1;
                ResetViewInternal();
            }
            else
            {
                // Clamps a stale cursor to the new length. With zero samples it becomes -1.
                if (_cursor >= data.Count) _cursor = data.Count - 1;
                if (wasFull) ResetViewInternal();
                else ApplyView(oldStart, oldEnd, false);
            }
            // Clears the cache, since the series changed even if the view did not.
            Invalidate();
        }

        /// <summary>
        /// Accepts the list only when it has the expected count; anything else, including null,
        /// reverts to the defaults. Brush colours follow the new zones.
        /// </summary>
        public void SetZones(IList<HeartRateZoneSetting> zones)
        {
            _zones = zones != null && zones.Count == HeartRateZones.Count ? zones : HeartRateZones.CreateDefault(190);
            BuildZoneBrushes();
            Invalidate();
        }

        /// <summary>
        /// Clamps the index to -1..Count-1. With ensureVisible, an off-screen cursor is re-centred
        /// while keeping the span. InvalidateVisual is enough here because EnsureCache compares the
        /// view window itself.
        /// </summary>
        public void SetCursor(int index, bool ensureVisible)
        {
            if (_data == null || _data.Count == 0) return;
            _cursor = Math.Max(-1, Math.Min(_data.Count - 1, index));
            if (ensureVisible && _cursor >= 0)
            {
                double t = _data.T[_cursor];
                if (t < _viewStart || t > _viewEnd)
                {
                    double span = _viewEnd - _viewStart;
                    // ApplyView clamps to the session ends, so near either end the cursor ends up
                    // off-centre.
                    ApplyView(t - span / 2.0, t + span / 2.0, false);
                }
            }
            InvalidateVisual();
        }

        public void ResetView()
        {
            ResetViewInternal();
            Invalidate();
        }

        /// <summary>
        /// Pads each side by 3% of the range, and by at least 1 s. For example, 100..200 becomes
        /// 97..203 before clamping.
        /// </summary>
        public void ZoomTo(double start, double end)
        {
            if (_data == null) return;
            double pad = Math.Max(1, (end - start) * 0.03);
            ApplyView(start - pad, end + pad, false);
            Invalidate();
        }

        /// <summary>
        /// Does not invalidate; every caller does that itself.
        /// </summary>
        private void ResetViewInternal()
        {
            _viewStart = 0;
            _viewEnd = Duration;
        }

        /// <summary>
        /// Clamps the span between min(20, Duration) and Duration, then shifts the window to stay
        /// inside 0..Duration. With Duration 600, a request for 590..610 keeps span 20 and is moved
        /// to 580..600. A request for -5..5 grows to span 20 at 0..20.
        /// </summary>
        private void ApplyView(double start, double end, bool invalidate)
        {
            double duration = Duration;
            double span = Math.Max(Math.Min(MinSpanSeconds, duration), Math.Min(duration, end - start));
            if (start < 0) start = 0;
            if (start + span > duration) start = duration - span;
            if (start < 0) start = 0;
            _viewStart = start;
            _viewEnd = start + span;
            if (invalidate) Invalidate();
        }

        /// <summary>
        /// Use this rather than InvalidateVisual when the series or zones changed but the view and
        /// size may not have, so the cached geometry is rebuilt.
        /// </summary>
        private void Invalidate()
        {
            _cacheValid = false;
            InvalidateVisual();
        }

        /// <summary>
        /// Ignores readings of 0 or less, pads by 6 bpm, rounds outward to tens, enforces a 40 bpm
        /// minimum height and floors at 0. Readings 95..172 give 80..180. Readings all at 100 give
        /// 90..110, widened to 90..130.
        /// </summary>
        private void ComputeYRange()
        {
            int min = int.MaxValue, max = 0;
            if (_data != null)
            {
                foreach (int hr in _data.Hr)
                {
                    if (hr <= 0) continue;
                    if (hr < min) min = hr;
                    if (hr > max) max = hr;
                }
            }
            // max stays 0 only when no reading was positive.
            if (max == 0) { _yMin = 60; _yMax = 180; return; }
            _yMin = Math.Floor((min - 6) / 10.0) * 10.0;
            _yMax = Math.Ceiling((max + 6) / 10.0) * 10.0;
            if (_yMax - _yMin < 40) _yMax = _yMin + 40;
            if (_yMin < 0) _yMin = 0;
        }

        /// <summary>
        /// Builds seven slots. Each holds a solid brush, a 2 px pen and a band brush with the same
        /// colour. Colours come from HeartRateZones with Colors.Gray passed as the default.
        /// Everything is frozen so renders can reuse it unchanged.
        /// </summary>
        private void BuildZoneBrushes()
        {
            int count = 7;
            _zoneBrushes = new SolidColorBrush[count];
            _zonePens = new Pen[count];
            _bandBrushes = new SolidColorBrush[count];
            for (int i = 0; i < count; i++)
            {
                Color c = i == GrayIndex
                    ? Color.FromRgb(120, 120, 120)
                    : HeartRateZones.ColorOrDefault(HeartRateZones.ColorOf(_zones, i), Colors.Gray);
                var brush = new SolidColorBrush(c);
                brush.Freeze();
                _zoneBrushes[i] = brush;

                // Round joins and caps hide the seams where a line changes zone and a new figure
                // starts.
                var pen = new Pen(brush, 2.0) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                pen.Freeze();
                _zonePens[i] = pen;

                // Alpha 38 of 255 keeps the bands faint behind the line.
                var band = new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B));
                band.Freeze();
                _bandBrushes[i] = band;
            }
        }

        /// <summary>
        /// The width and height are at least 10, so the coordinate mappings never divide by zero.
        /// </summary>
        private Rect PlotRect
        {
            get
            {
                double w = Math.Max(10, ActualWidth - MarginLeft - MarginRight);
                double h = Math.Max(10, ActualHeight - MarginTop - MarginBottom);
                return new Rect(MarginLeft, MarginTop, w, h);
            }
        }

        /// <summary>
        /// Linear mapping. With view 100..200, plot left 44 and width 400, t=150 maps to 44 +
        /// 0.5*400 = 244.
        /// </summary>
        private double TimeToX(double t, Rect plot)
        {
            return plot.Left + (t - _viewStart) / (_viewEnd - _viewStart) * plot.Width;
        }

        /// <summary>
        /// Inverse of TimeToX, used for hover, wheel anchoring and click hit-testing.
        /// </summary>
        private double XToTime(double x, Rect plot)
        {
            return _viewStart + (x - plot.Left) / plot.Width * (_viewEnd - _viewStart);
        }

        /// <summary>
        /// Subtracts from Bottom because screen Y grows downward, so higher bpm is drawn higher.
        /// </summary>
        private double BpmToY(double bpm, Rect plot)
        {
            return plot.Bottom - (bpm - _yMin) / (_yMax - _yMin) * plot.Height;
        }

        /// <summary>
        /// Rebuilds the per-zone polylines and the pit strips for the current view and plot.
        /// Vertices closer than minStep pixels are dropped unless they change zone, are the last
        /// one, or lie past the view. Each kept piece is split at zone thresholds so every part is
        /// stroked in its own zone's pen.
        /// </summary>
        private void EnsureCache(Rect plot)
        {
            // The cache is reused only when the plot rectangle and both view ends match exactly.
            if (_cacheValid && plot == _cachePlot && _cacheStart == _viewStart && _cacheEnd == _viewEnd)
                return;
            _cachePlot = plot;
            _cacheStart = _viewStart;
            _cacheEnd = _viewEnd;
            _cacheValid = true;

            int count = 7;
            var buckets = new List<List<Point>>[count];
            for (int z = 0; z < count; z++) buckets[z] = new List<List<Point>>();
            _pitRects = new List<Rect>();

            SessionData data = _data;
            int n = data.Count;
            // The sample range runs from one index before IndexAt(_viewStart) to one after
            // IndexAt(_viewEnd), clamped to the data. The pit scan below covers only this range.
            int i0 = Math.Max(0, data.IndexAt(_viewStart) - 1);
            int i1 = Math.Min(n - 1, data.IndexAt(_viewEnd) + 1);
            // Step of at least 0.2 px. A width of 800 gives 0.2; a width of 2000 gives 0.5.
            double minStep = Math.Max(0.2, plot.Width / 4000.0); // max ~4000 points per segment

            foreach (List<HrVertex> seriesPoints in _series)
            {
                if (seriesPoints.Count == 0) continue;
                // Skips segments that end more than 1 s before the view or start more than 1 s
                // after it.
                if (seriesPoints[seriesPoints.Count - 1].T < _viewStart - 1) continue;
                if (seriesPoints[0].T > _viewEnd + 1) continue;
                // Starts at the last vertex at or before _viewStart, so the line enters from the
                // left edge instead of starting inside the plot.
                int start = 0;
                while (start + 1 < seriesPoints.Count && seriesPoints[start + 1].T < _viewStart) start++;
                List<Point> current = null;
                int currentZone = -1;
                double lastX = double.NegativeInfinity;
                // prev always holds the last kept vertex, so a dropped vertex is bridged by a
                // straight piece from prev to the next kept one.
                HrVertex prev = seriesPoints[start];
                for (int k = start; k < seriesPoints.Count; k++)
                {
                    HrVertex point = seriesPoints[k];
                    if (k > start)
                    {
                        // Keeps a vertex if it is the last, lies past the view end, is at least
                        // minStep px from the last kept x, or lies in a zone other than the
                        // current polyline's.
                        double x = TimeToX(point.T, plot);
                        bool keep = k == seriesPoints.Count - 1 || point.T > _viewEnd
                            || x - lastX >= minStep
                            || HeartRateZones.Compute(_zones, (int)Math.Round(point.Hr)) != currentZone;
                        if (!keep) continue;

                        // Cuts the piece at every zone threshold it crosses, so each sub-piece
                        // lies within a single zone.
                        List<HrVertex> crossings = SplitAtThresholds(prev, point);
                        for (int c = 1; c < crossings.Count; c++)
                        {
                            HrVertex a = crossings[c - 1];
                            HrVertex b = crossings[c];
                            // The midpoint of a sub-piece picks its zone. The small epsilon keeps
                            // a midpoint that lands exactly on an integer from flooring one below
                            // it. For example, 140 to 150 gives 145.
                            int zone = HeartRateZones.Compute(_zones, (int)Math.Floor((a.Hr + b.Hr) / 2.0 + 1e-6));
                            Point pa = new Point(TimeToX(a.T, plot), BpmToY(a.Hr, plot));
                            Point pb = new Point(TimeToX(b.T, plot), BpmToY(b.Hr, plot));
                            // A new figure starts at pa, which equals the previous pb, so pieces
                            // of different zones join without a gap.
                            if (current == null || zone != currentZone)
                            {
                                current = new List<Point> { pa };
                                buckets[zone].Add(current);
                                currentZone = zone;
                            }
                            current.Add(pb);
                        }
                        lastX = x;
                        prev = point;
                        // Stops after the first vertex past the view end, so the line still
                        // reaches the right edge.
                        if (point.T > _viewEnd) break;
                    }
                    else
                    {
                        // The first vertex only seeds lastX. currentZone is then reset to -1, so
                        // the first kept piece always opens a new figure.
                        lastX = TimeToX(point.T, plot);
                        currentZone = HeartRateZones.Compute(_zones, (int)Math.Round(point.Hr));
                        // A single-reading segment is drawn as a 2 px horizontal tick so it stays
                        // visible.
                        if (seriesPoints.Count == 1)
                        {
                            Point left = new Point(lastX - 1, BpmToY(point.Hr, plot));
                            Point right = new Point(lastX + 1, BpmToY(point.Hr, plot));
                            buckets[currentZone].Add(new List<Point> { left, right });
                        }
                        currentZone = -1;
                    }
                }
            }

            // Zones with no figures keep a null entry, and OnRender skips those.
            _lineGeometries = new Geometry[count];
            for (int z = 0; z < count; z++)
            {
                if (buckets[z].Count == 0) continue;
                var geometry = new StreamGeometry();
                using (StreamGeometryContext ctx = geometry.Open())
                {
                    foreach (List<Point> figure in buckets[z])
                    {
                        // Figures are unfilled and open. RemoveAt mutates only the local bucket
                        // list, which is discarded afterwards.
                        if (figure.Count < 2) continue;
                        ctx.BeginFigure(figure[0], false, false);
                        figure.RemoveAt(0);
                        ctx.PolyLineTo(figure, true, true);
                    }
                }
                geometry.Freeze();
                _lineGeometries[z] = geometry;
            }

            // Consecutive samples with nonzero Pit form one run. Each run becomes a 5 px strip on
            // the plot's bottom edge, clipped to the plot horizontally and at least 2 px wide.
            int runStart = -1;
            for (int i = i0; i <= i1; i++)
            {
                bool pit = data.Pit[i] != 0;
                if (pit && runStart < 0) runStart = i;
                // A run closes at the first non-pit sample, which is excluded, or at i1, which is
                // included when it is a pit.
                if ((!pit || i == i1) && runStart >= 0)
                {
                    int runEnd = pit ? i : i - 1;
                    double x0 = Math.Max(plot.Left, TimeToX(data.T[runStart], plot));
                    double x1 = Math.Min(plot.Right, TimeToX(data.T[runEnd], plot));
                    if (x1 - x0 < 2) x1 = x0 + 2;
                    _pitRects.Add(new Rect(x0, plot.Bottom - 5, x1 - x0, 5));
                    runStart = -1;
                }
            }
        }

        /// <summary>
        /// Splits readings into segments at every reading of 0 or less and at time gaps larger than
        /// max(3 s, three sample intervals). A 200 ms interval gives 3 s; 2000 ms gives 6 s. Equal
        /// consecutive readings form a run.
        /// </summary>
        private void BuildSeries()
        {
            _series = new List<List<HrVertex>>();
            SessionData data = _data;
            if (data == null || data.Count == 0) return;
            // Trace for t=0..5 with readings 100,100,110,110,120,120: the runs produce (0,100),
            // (2.5,110) and (4.5,120), then closeSeg moves the last vertex to (5,120).
            double gap = Math.Max(3.0, data.SampleIntervalMs / 1000.0 * 3.0);
            List<HrVertex> seg = null;
            int runHr = 0;
            double runStart = 0, runEnd = 0;
            bool runIsFirst = true;

            // Step-in/step-out trend: the run covers the span between the midpoints to
            // its neighbouring readings, so HR changes in the middle of the interval
            // instead of jumping right at the reading's timestamp.
            Action closeRun = () =>
            {
                if (seg == null) return;
                double t = runIsFirst ? runStart : (runStart + runEnd) / 2.0;
                seg.Add(new HrVertex(t, runHr));
            };
            Action closeSeg = () =>
            {
                if (seg == null) return;
                closeRun();
                // A segment of one run has one vertex after closeRun. A second vertex at runEnd is
                // added when the run spans time, giving a flat line.
                if (seg.Count >= 2) seg[seg.Count - 1] = new HrVertex(runEnd, runHr);
                else if (runEnd > runStart) seg.Add(new HrVertex(runEnd, runHr));
                _series.Add(seg);
                seg = null;
            };

            for (int i = 0; i < data.Count; i++)
            {
                int hr = data.Hr[i];
                double time = data.T[i];
                // A missing reading ends the current segment, so the line breaks there.
                if (hr <= 0) { closeSeg(); continue; }
                // The gap is measured from the last reading of the current run.
                if (seg != null && time - runEnd > gap) closeSeg();
                if (seg == null)
                {
                    seg = new List<HrVertex>();
                    runHr = hr; runEnd = runStart = time; runIsFirst = true;
                }
                else if (hr == runHr)
                {
                    runEnd = time;
                }
                else
                {
                    closeRun();
                    runIsFirst = false;
                    runHr = hr; runEnd = runStart = time;
                }
            }
            closeSeg();
        }

        /// <summary>
        /// Returns a, then one interpolated vertex at each zone MinBpm strictly between the two
        /// rates, then b. From (10 s, 130) to (20 s, 160) with thresholds 140 and 150, it adds
        /// (13.33, 140) and (16.67, 150).
        /// </summary>
        private List<HrVertex> SplitAtThresholds(HrVertex a, HrVertex b)
        {
            var result = new List<HrVertex> { a };
            double lo = Math.Min(a.Hr, b.Hr);
            double hi = Math.Max(a.Hr, b.Hr);
            // A flat piece crosses no threshold and returns just a and b.
            if (hi - lo > 1e-9)
            {
                var thresholds = new List<double>();
                for (int i = 0; i < _zones.Count; i++)
                {
                    double v = _zones[i].MinBpm;
                    if (v > lo && v < hi) thresholds.Add(v);
                }
                // When the rate falls, the list is reversed so crossings follow the direction of
                // travel from a to b.
                if (b.Hr < a.Hr) thresholds.Reverse();

                double denom = b.Hr - a.Hr;
                foreach (double threshold in thresholds)
                {
                    double u = (threshold - a.Hr) / denom;
                    result.Add(new HrVertex(a.T + (b.T - a.T) * u, threshold));
                }
            }
            result.Add(b);
            return result;
        }

        /// <summary>Interpolates the HR line at a time, or NaN when outside any segment.</summary>
        private double HeartRateOnLine(double t)
        {
            // Finds the first segment whose time range contains t. A binary search then brackets t
            // between vertices lo and hi, and the result is interpolated linearly between them.
            foreach (List<HrVertex> seg in _series)
            {
                if (seg.Count == 0 || t < seg[0].T || t > seg[seg.Count - 1].T) continue;
                if (seg.Count == 1) return seg[0].Hr;
                int lo = 0, hi = seg.Count - 1;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) / 2;
                    if (seg[mid].T <= t) lo = mid; else hi = mid;
                }
                double span = seg[hi].T - seg[lo].T;
                double u = span > 1e-9 ? (t - seg[lo].T) / span : 0;
                return seg[lo].Hr + (seg[hi].Hr - seg[lo].Hr) * u;
            }
            return double.NaN;
        }

        /// <summary>
        /// Layers are drawn bottom to top: hit area, plot background, zone bands, grid and labels,
        /// lap marks, pit strips, zone lines, frame, then cursor and tooltip.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            var bg = new Rect(0, 0, ActualWidth, ActualHeight);
            // A transparent fill makes the whole element hit-testable, so mouse events arrive over
            // empty areas too.
            dc.DrawRectangle(Brushes.Transparent, null, bg); // keep hit-testing area

            // Below 60 px in either direction only the hit area is drawn.
            if (ActualWidth < 60 || ActualHeight < 60) return;
            // Grid, frame and separator pens are the foreground colour at reduced alpha, so they
            // follow the theme.
            Color fg = ForegroundColor();
            var fgBrush = Frozen(new SolidColorBrush(fg));
            var fgDim = Frozen(new SolidColorBrush(Color.FromArgb(176, fg.R, fg.G, fg.B)));
            var gridPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(34, fg.R, fg.G, fg.B))), 1));
            var framePen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(64, fg.R, fg.G, fg.B))), 1));
            var sepPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(128, fg.R, fg.G, fg.B))), 1) { DashStyle = DashStyles.Dash });

            // PixelsPerDip is passed to every FormattedText for correct text scaling.
            DpiScale dpiInfo = VisualTreeHelper.GetDpi(this);
            double dpi = dpiInfo.PixelsPerDip;

            Rect plot = PlotRect;

            // plot background
            dc.DrawRectangle(Frozen(new SolidColorBrush(Color.FromArgb(18, 128, 128, 128))), null, plot);

            // With no data, or fewer than two samples, a centred hint replaces the chart.
            if (_data == null || _data.Count < 2)
            {
                FormattedText hint = Text(_data == null ? Loc.T("chart_select") : Loc.T("chart_no_data"),
                    14, fgDim, false, dpi);
                dc.DrawText(hint, new Point(plot.Left + (plot.Width - hint.Width) / 2,
                    plot.Top + (plot.Height - hint.Height) / 2));
                dc.DrawRectangle(null, framePen, plot);
                return;
            }

            // Must run before the pit and line layers below, which read the cache.
            EnsureCache(plot);

            // zone bands and labels
            dc.PushClip(new RectangleGeometry(plot));
            // Band k spans _zones[k-1].MinBpm up to _zones[k].MinBpm. The first band starts at
            // _yMin and the last ends at _yMax, and each is clipped to the Y range. Band brushes
            // are indexed by zone number k.
            for (int zone = 1; zone <= HeartRateZones.Count; zone++)
            {
                double lo = zone == 1 ? _yMin : _zones[zone - 1].MinBpm;
                double hi = zone < HeartRateZones.Count ? _zones[zone].MinBpm : _yMax;
                lo = Math.Max(lo, _yMin);
                hi = Math.Min(hi, _yMax);
                if (hi <= lo) continue;
                double yTop = BpmToY(hi, plot);
                double yBot = BpmToY(lo, plot);
                dc.DrawRectangle(_bandBrushes[zone], null, new Rect(plot.Left, yTop, plot.Width, yBot - yTop));
                // A label is drawn only in bands at least 14 px tall.
                if (yBot - yTop >= 14)
                {
                    FormattedText label = Text("Z" + zone + " " + _zones[zone - 1].Name, 10.5,
                        _zoneBrushes[zone], false, dpi);
                    label.SetFontWeight(FontWeights.SemiBold);
                    dc.PushOpacity(0.75);
                    dc.DrawText(label, new Point(plot.Right - label.Width - 6, yTop + (yBot - yTop - label.Height) / 2));
                    dc.Pop();
                }
            }
            dc.Pop();

            // horizontal grid + Y labels
            int yStep = BpmSteps[BpmSteps.Length - 1];
            // For a 60..180 range this picks 20 bpm, as in the trace on BpmSteps.
            foreach (int s in BpmSteps)
            {
                if ((_yMax - _yMin) / s <= 8) { yStep = s; break; }
            }
            // The first line is the lowest multiple of the step at or above _yMin. Adding 0.5
            // after rounding centres 1 px lines on device pixels.
            double firstLine = Math.Ceiling(_yMin / yStep) * yStep;
            for (double v = firstLine; v <= _yMax + 0.01; v += yStep)
            {
                double y = Math.Round(BpmToY(v, plot)) + 0.5;
                dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
                FormattedText label = Text(((int)v).ToString(CultureInfo.InvariantCulture), 11, fgDim, false, dpi);
                dc.DrawText(label, new Point(plot.Left - label.Width - 6, y - label.Height / 2));
            }
            FormattedText bpmLabel = Text(Loc.T("bpm"), 10, fgDim, false, dpi);
            dc.DrawText(bpmLabel, new Point(Math.Max(2, plot.Left - bpmLabel.Width - 6), 4));

            // vertical grid + X labels
            double span = _viewEnd - _viewStart;
            // For a 600 s span on an 800 px plot: 5 s gives 6.7 px, 10 gives 13, 15 gives 20, 30
            // gives 40, and 60 gives 80, which is selected.
            double xStep = TimeSteps[TimeSteps.Length - 1];
            foreach (double s in TimeSteps)
            {
                if (plot.Width / (span / s) >= 80) { xStep = s; break; }
            }
            double firstTick = Math.Ceiling(_viewStart / xStep) * xStep;
            for (double t = firstTick; t <= _viewEnd + 0.001; t += xStep)
            {
                double x = Math.Round(TimeToX(t, plot)) + 0.5;
                dc.DrawLine(gridPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
                FormattedText label = Text(FormatTime(t), 11, fgDim, false, dpi);
                // Keeps each time label within 4 px of the plot edges.
                double lx = Math.Max(plot.Left - 4, Math.Min(plot.Right - label.Width + 4, x - label.Width / 2));
                dc.DrawText(label, new Point(lx, plot.Bottom + 4));
            }

            // lap separators and labels, placed in the top margin
            dc.PushClip(new RectangleGeometry(new Rect(plot.Left, 0, plot.Width, ActualHeight)));
            // The clip spans the full height but only the plot's width, so lap labels at y=3 sit
            // in the top margin without spilling into the side margins.
            IList<LapMark> laps = _data.Laps;
            double lastLabelEnd = double.NegativeInfinity;
            for (int i = 0; i < laps.Count; i++)
            {
                double lapStart = laps[i].T;
                // A lap ends at the next lap's start, or at Duration for the last lap.
                double lapEnd = i + 1 < laps.Count ? laps[i + 1].T : Duration;
                if (lapEnd < _viewStart || lapStart > _viewEnd) continue;
                // No separator is drawn for a lap starting within 0.5 s of the session start.
                if (lapStart >= _viewStart && lapStart > 0.5)
                {
                    double sx = Math.Round(TimeToX(lapStart, plot)) + 0.5;
                    dc.DrawLine(sepPen, new Point(sx, plot.Top), new Point(sx, plot.Bottom));
                }
                double x0 = TimeToX(Math.Max(lapStart, _viewStart), plot);
                double x1 = TimeToX(Math.Min(lapEnd, _viewEnd), plot);
                FormattedText label = Text(Loc.T("lap_abbr") + laps[i].Lap, 11, fgBrush, true, dpi);
                // Labels are centred over the visible part of the lap. A label is skipped when it
                // does not fit or would come within 4 px of the previous one.
                if (x1 - x0 < label.Width + 6) continue;
                double lx = (x0 + x1 - label.Width) / 2;
                if (lx <= lastLabelEnd + 4) continue;
                dc.DrawText(label, new Point(lx, 3));
                lastLabelEnd = lx + label.Width;
            }
            dc.Pop();

            // pit separators, in the lower part of the plot
            dc.PushClip(new RectangleGeometry(plot));
            var pitFill = Frozen(new SolidColorBrush(Color.FromArgb(144, 176, 190, 197)));
            // Pit strips go under the zone lines so the trace stays on top.
            foreach (Rect pitRect in _pitRects) dc.DrawRectangle(pitFill, null, pitRect);

            for (int z = 0; z < _lineGeometries.Length; z++)
            {
                if (_lineGeometries[z] != null) dc.DrawGeometry(null, _zonePens[z], _lineGeometries[z]);
            }
            dc.Pop();

            dc.DrawRectangle(null, framePen, plot);

            // cursor / tooltip
            DrawCursor(dc, plot, fg, dpi);
        }

        /// <summary>
        /// Draws the cursor only when it is set and its time is in view. The dot sits on the drawn
        /// line, because the line's vertices do not match raw readings; in line gaps it falls back
        /// to the raw reading. The tooltip flips left when it would overflow the right edge.
        /// </summary>
        private void DrawCursor(DrawingContext dc, Rect plot, Color fgColor, double dpi)
        {
            // Also guards against a cursor left over from longer data.
            if (_cursor < 0 || _cursor >= _data.Count) return;
            double t = _data.T[_cursor];
            if (t < _viewStart || t > _viewEnd) return;
            double x = Math.Round(TimeToX(t, plot)) + 0.5;
            var pen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(208, fgColor.R, fgColor.G, fgColor.B))), 1));
            dc.DrawLine(pen, new Point(x, plot.Top), new Point(x, plot.Bottom));

            int hr = _data.Hr[_cursor];
            if (hr > 0)
            {
                double onLine = HeartRateOnLine(t);
                double drawBpm = double.IsNaN(onLine) ? hr : onLine;
                int zone = HeartRateZones.Compute(_zones, (int)Math.Round(drawBpm));
                double yp = BpmToY(drawBpm, plot);
                dc.DrawEllipse(_zoneBrushes[zone], Frozen(new Pen(Brushes.White, 1.5)), new Point(x, yp), 5, 5);
            }

            // tooltip
            string text = Loc.T("lap_abbr") + _data.Lap[_cursor] + "  ·  " + FormatTime(t) + "  ·  "
                + (hr > 0 ? hr.ToString() : "--") + " " + Loc.T("bpm");
            // The tooltip always shows the lap, the time and the reading, with "--" when the
            // reading is not positive.
            FormattedText tip = Text(text, 12, Brushes.White, true, dpi);
            double tw = tip.Width + 14;
            double th = tip.Height + 6;
            double tx = x + 10;
            // Flips to the left of the cursor first, then pins to the plot's left edge if it still
            // overflows.
            if (tx + tw > plot.Right) tx = x - 10 - tw;
            if (tx < plot.Left) tx = plot.Left;
            Rect tipRect = new Rect(tx, plot.Top + 6, tw, th);
            dc.DrawRoundedRectangle(Frozen(new SolidColorBrush(Color.FromArgb(230, 30, 30, 30))), null, tipRect, 4, 4);
            dc.DrawText(tip, new Point(tipRect.Left + 7, tipRect.Top + 3));
        }

        /// <summary>
        /// Reads the inherited TextElement.Foreground when it is a SolidColorBrush, and uses white
        /// otherwise.
        /// </summary>
        private Color ForegroundColor()
        {
            if (TextElement.GetForeground(this) is SolidColorBrush brush) return brush.Color;
            return Colors.White;
        }

        /// <summary>
        /// Freezes in place and returns the same object, so frozen brushes and pens can be built
        /// inline.
        /// </summary>
        private static T Frozen<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }

        /// <summary>
        /// A null string is drawn as empty text.
        /// </summary>
        private static FormattedText Text(string text, double size, Brush brush, bool bold, double dpi)
        {
            Typeface typeface = bold ? UiTypefaceBold : UiTypeface;
            return new FormattedText(text ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                typeface, size, brush, dpi);
        }

        /// <summary>
        /// Clamps to 0 and rounds to whole seconds. 3725.4 gives "1:02:05", 125 gives "2:05", and
        /// 59.6 rounds up to "1:00".
        /// </summary>
        public static string FormatTime(double seconds)
        {
            if (seconds < 0) seconds = 0;
            TimeSpan t = TimeSpan.FromSeconds(Math.Round(seconds));
            if (t.TotalHours >= 1)
                return ((int)t.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + t.ToString("mm\\:ss", CultureInfo.InvariantCulture);
            return ((int)t.TotalMinutes).ToString(CultureInfo.InvariantCulture) + ":" + t.ToString("ss", CultureInfo.InvariantCulture);
        }

        // ---- interaction ----

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            // A new size changes PlotRect, so the cache must be rebuilt.
            base.OnRenderSizeChanged(sizeInfo);
            Invalidate();
        }

        /// <summary>
        /// Clamps x to the plot, maps it to time and asks the data for the sample index. It raises
        /// CursorMoved only when the index actually changes.
        /// </summary>
        private void MoveCursorToX(double x)
        {
            if (_data == null || _data.Count == 0) return;
            Rect plot = PlotRect;
            x = Math.Max(plot.Left, Math.Min(plot.Right, x));
            int index = _data.IndexAt(XToTime(x, plot));
            if (index == _cursor) return;
            _cursor = index;
            InvalidateVisual();
            CursorMoved?.Invoke(index);
        }

        /// <summary>
        /// Starts from 0 when there is no cursor and clamps to the data. SetCursor scrolls the view
        /// to keep the cursor visible. The event fires even when clamping leaves the index
        /// unchanged.
        /// </summary>
        private void MoveCursorBy(int delta)
        {
            if (_data == null || _data.Count == 0) return;
            int index = Math.Max(0, Math.Min(_data.Count - 1, (_cursor < 0 ? 0 : _cursor) + delta));
            SetCursor(index, true);
            CursorMoved?.Invoke(index);
        }

        /// <summary>
        /// While dragging, the pointer pans the view; otherwise hovering moves the cursor.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_data == null) return;
            Point p = e.GetPosition(this);
            if (_dragging)
            {
                // A 4 px dead zone keeps a plain click from panning.
                if (!_dragMoved && Math.Abs(p.X - _dragStart.X) < 4) return;
                _dragMoved = true;
                Rect plot = PlotRect;
                // Dragging right moves the window earlier. On a 400 px plot showing 100 s, +40 px
                // gives dt = -10 s.
                double dt = -(p.X - _dragStart.X) / plot.Width * (_dragViewEnd - _dragViewStart);
                ApplyView(_dragViewStart + dt, _dragViewEnd + dt, true);
            }
            else
            {
                MoveCursorToX(p.X);
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            if (_data == null) return;
            // A double click resets the view instead of starting a drag.
            if (e.ClickCount == 2)
            {
                ResetView();
                e.Handled = true;
                return;
            }
            Point p = e.GetPosition(this);
            // A press moves the cursor and arms a possible pan. Capturing the mouse keeps the pan
            // going when the pointer leaves the element.
            MoveCursorToX(p.X);
            _dragging = true;
            _dragMoved = false;
            _dragStart = p;
            _dragViewStart = _viewStart;
            _dragViewEnd = _viewEnd;
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!_dragging) return;
            _dragging = false;
            ReleaseMouseCapture();
            // A click that never panned places the cursor at the release point.
            if (!_dragMoved) MoveCursorToX(e.GetPosition(this).X);
            e.Handled = true;
        }

        /// <summary>
        /// Ends the drag when capture is lost without a button-up.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            _dragging = false;
        }

        /// <summary>
        /// Zooms by 0.75 (wheel up) or 4/3 (wheel down) around the time under the pointer, keeping
        /// it at the same x. For view 0..400 with anchor 100, zooming in gives 25..325, and 75/300
        /// matches 100/400.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (_data == null || _data.Count < 2) return;
            Rect plot = PlotRect;
            Point p = e.GetPosition(this);
            double anchor = XToTime(Math.Max(plot.Left, Math.Min(plot.Right, p.X)), plot);
            double span = _viewEnd - _viewStart;
            double factor = e.Delta > 0 ? 0.75 : 4.0 / 3.0;
            // Uses the same span limits as ApplyView, so the ratio used for newStart matches the
            // span that is applied.
            double newSpan = Math.Max(Math.Min(MinSpanSeconds, Duration), Math.Min(Duration, span * factor));
            double newStart = anchor - (anchor - _viewStart) * (newSpan / span);
            ApplyView(newStart, newStart + newSpan, true);
            e.Handled = true;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_data == null || _data.Count == 0) return;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Samples per second, at least 1. 200 ms gives 5, and intervals above 1000 ms give 1.
            // Shift multiplies the step by 10.
            int step = Math.Max(1, 1000 / Math.Max(1, _data.SampleIntervalMs));
            switch (e.Key)
            {
                case Key.Left:
                    MoveCursorBy(-(shift ? step * 10 : step));
                    e.Handled = true;
                    break;
                case Key.Right:
                    MoveCursorBy(shift ? step * 10 : step);
                    e.Handled = true;
                    break;
                case Key.Home:
                    // Moving by ±Count clamps to the first or last sample.
                    MoveCursorBy(-_data.Count);
                    e.Handled = true;
                    break;
                case Key.End:
                    MoveCursorBy(_data.Count);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Holds time in seconds and bpm as doubles, because threshold crossings and interpolated
        /// points fall between whole readings.
        /// </summary>
        private struct HrVertex
        {
            public double T;
            public double Hr;

            public HrVertex(double t, double hr)
            {
                T = t;
                Hr = hr;
            }
        }
    }
}
