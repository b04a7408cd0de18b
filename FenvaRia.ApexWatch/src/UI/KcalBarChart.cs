/*
 * Draws a bar chart of kcal values straight into the drawing context, with no child elements.
 * SetData replaces the bar list and asks for a redraw. OnRender recomputes _plot, and IndexAt uses
 * that rectangle to map mouse positions to bars, so hit testing follows the last completed render.
 * Mouse moves update _hover and redraw only when the hovered bar changes. The y scale is rounded
 * up to a multiple of a 1/2/5 step, and a tooltip shows the hovered bar or, with no hover, the
 * first bar equal to the maximum.
 */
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
    /// Grafico a barre dei kcal bruciati: asse dei periodi in orizzontale,
    /// kcal in ordinata, con tooltip su hover e barra corrente evidenziata.
    /// </summary>
    public sealed class KcalBarChart : FrameworkElement
    {
        private static readonly Typeface UiTypeface = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.Normal, FontStretches.Normal);
        private static readonly Typeface UiTypefaceBold = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal,
            FontWeights.SemiBold, FontStretches.Normal);

        private static readonly Color Accent = Color.FromRgb(30, 136, 229);
        private static readonly Color AccentLight = Color.FromRgb(100, 181, 246);

        /// <summary>
        /// Never null: SetData always assigns a fresh list, even for null input.
        /// </summary>
        private List<KcalBar> _bars = new List<KcalBar>();
        /// <summary>
        /// Written by OnRender and read by IndexAt, so it describes the most recent render.
        /// </summary>
        private Rect _plot;
        /// <summary>
        /// Index of the bar under the cursor; -1 means none.
        /// </summary>
        private int _hover = -1;

        public KcalBarChart()
        {
            ClipToBounds = true;
            MinHeight = 180;
            Cursor = Cursors.Arrow;
        }

        public void SetData(IList<KcalBar> bars)
        {
            // ToList takes a copy, so later edits to the caller's list do not reach the chart.
            _bars = bars != null ? bars.ToList() : new List<KcalBar>();
            // Drops a hover index that no longer exists in a shorter list; otherwise OnRender
            // would read _bars[_hover] out of range for the tooltip.
            if (_hover >= _bars.Count)
                _hover = -1;
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Unbounded width falls back to 600. Height is capped at 260, falls back to 240 when
            // unbounded, and is never below MinHeight.
            var w = double.IsInfinity(availableSize.Width) ? 600 : availableSize.Width;
            var h = double.IsInfinity(availableSize.Height)
                ? 240 : System.Math.Min(availableSize.Height, 260);
            return new Size(w, System.Math.Max(MinHeight, h));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var idx = IndexAt(e.GetPosition(this));
            // Redrawing only on a change of bar avoids a full render on every pixel of movement.
            if (idx != _hover)
            {
                _hover = idx;
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover < 0)
                return;
            _hover = -1;
            InvalidateVisual();
        }

        /// <summary>Indice della barra sotto il cursore, -1 fuori dall'area grafico.</summary>
        private int IndexAt(Point p)
        {
            if (_bars.Count == 0 || !_plot.Contains(p))
                return -1;
            var slot = _plot.Width / _bars.Count;
            // For example, a 400-wide plot with 8 bars gives a slot of 50, and a point 120 right
            // of the plot's left edge falls in bar 2.
            var i = (int)((p.X - _plot.Left) / slot);
            return i < 0 || i >= _bars.Count ? -1 : i;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            // At this size nothing is drawn, and _plot keeps its previous value.
            if (w < 50 || h < 50)
                return;

            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var fg = TextElementForeground();
            var muted = new SolidColorBrush(Color.FromArgb(153, fg.R, fg.G, fg.B));
            muted.Freeze();
            var gridPen = new Pen(
                new SolidColorBrush(Color.FromArgb(48, fg.R, fg.G, fg.B)), 1);
            gridPen.Freeze();

            // The transparent fill makes the whole area hit-testable, so mouse events arrive over
            // empty parts of the chart.
            dc.DrawRectangle(Brushes.Transparent, null,
                new Rect(0, 0, w, h));

            // Margins leave room for y labels on the left, the tooltip on top and period labels
            // below.
            const double left = 52, right = 10, top = 26, bottom = 28;
            _plot = new Rect(left, top,
                System.Math.Max(10, w - left - right),
                System.Math.Max(10, h - top - bottom));

            var max = _bars.Count > 0 ? _bars.Max(b => b.Value) : 0;
            // A maximum of zero or less also covers histories where every bar is zero.
            if (_bars.Count == 0 || max <= 0)
            {
                var text = Text(Loc.T("chart_no_kcal"), 13, muted, false, dpi);
                dc.DrawText(text, new Point(
                    (w - text.Width) / 2, (h - text.Height) / 2));
                return;
            }

            // Griglia e scala delle ordinate con passo "pulito" e ~4 divisioni.
            var step = NiceStep(max / 4.0);
            // For example, max 730 gives a raw step of 182.5, a step of 200 and a scaleTop of 800,
            // so gridlines fall at 0, 200, …, 800.
            var scaleTop = System.Math.Ceiling(max / step) * step;
            // The 0.001 allowance keeps the top gridline when repeated additions land just above
            // scaleTop.
            for (var v = 0.0; v <= scaleTop + 0.001; v += step)
            {
                var y = _plot.Bottom - v / scaleTop * _plot.Height;
                dc.DrawLine(gridPen, new Point(_plot.Left, y), new Point(_plot.Right, y));
                var label = Text(v.ToString("N0", Loc.Culture), 10.5, muted, false, dpi);
                dc.DrawText(label, new Point(_plot.Left - label.Width - 6, y - label.Height / 2));
            }
            var unit = Text("kcal", 10.5, muted, false, dpi);
            dc.DrawText(unit, new Point(4, 4));

            var slot = _plot.Width / _bars.Count;
            // Each bar takes 70% of its slot, clamped between 2 and 46 pixels.
            var barW = System.Math.Max(2, System.Math.Min(46, slot * 0.7));
            // Thins the period labels so each gets about 46 px; a slot of 20 gives ceil(2.3) = 3,
            // so every third bar is labelled.
            var labelEvery = System.Math.Max(1, (int)System.Math.Ceiling(46 / slot));

            var solid = new SolidColorBrush(Accent);
            solid.Freeze();
            var solidCurrent = new SolidColorBrush(AccentLight);
            solidCurrent.Freeze();
            var hot = new SolidColorBrush(Color.FromRgb(0xFF, 0xB3, 0x00));
            hot.Freeze();

            for (var i = 0; i < _bars.Count; i++)
            {
                var bar = _bars[i];
                var cx = _plot.Left + slot * (i + 0.5);

                if (bar.Value > 0)
                {
                    // The 1.5 px minimum keeps very small positive values visible.
                    var bh = System.Math.Max(1.5, bar.Value / scaleTop * _plot.Height);
                    var rect = new Rect(cx - barW / 2, _plot.Bottom - bh, barW, bh);
                    // Hover colour takes precedence over the current-period colour.
                    var color = i == _hover ? hot
                        : (bar.IsCurrent ? solidCurrent : solid);
                    dc.DrawRoundedRectangle(color, null, rect, 2, 2);
                }

                // Counting back from the last bar means the rightmost bar always gets a label.
                if ((_bars.Count - 1 - i) % labelEvery == 0)
                {
                    var label = Text(bar.Label, 10.5,
                        bar.IsCurrent ? new SolidColorBrush(fg) : muted,
                        bar.IsCurrent, dpi);
                    dc.DrawText(label, new Point(cx - label.Width / 2, _plot.Bottom + 6));
                }
            }

            // Tooltip di hover (o, in assenza di hover, sul valore massimo).
            var tipIndex = _hover >= 0 ? _hover
                : _bars.FindIndex(b => System.Math.Abs(b.Value - max) < 0.0001);
            if (tipIndex >= 0)
            {
                var bar = _bars[tipIndex];
                var cx = _plot.Left + slot * (tipIndex + 0.5);
                var tip = Text(bar.Tooltip + "  ·  " + bar.Value.ToString("N0", Loc.Culture) + " kcal",
                    12, new SolidColorBrush(fg), true, dpi);
                // Keeps the box from starting left of the plot and from running past the right
                // edge; when both limits apply, the right-edge limit wins.
                var x = System.Math.Min(System.Math.Max(_plot.Left, cx - tip.Width / 2 - 6),
                    w - tip.Width - 14);
                var box = new Rect(x, 2, tip.Width + 12, tip.Height + 4);
                var bg = new SolidColorBrush(Color.FromArgb(208, 32, 36, 44));
                bg.Freeze();
                dc.DrawRoundedRectangle(bg, null, box, 4, 4);
                // The earlier tip was only used for measuring, so the text is rebuilt in white to
                // stand out on the dark box.
                dc.DrawText(Text(tip.Text, 12, Brushes.White, true, dpi),
                    new Point(box.Left + 6, box.Top + 2));
            }
        }

        private Color TextElementForeground()
        {
            // Falls back to white when the inherited foreground is not a solid colour brush.
            return (TextElement.GetForeground(this) as SolidColorBrush)?.Color
                   ?? Colors.White;
        }

        /// <summary>Passo "pulito" (1/2/5 × 1/10/100…) per la scala delle ordinate.</summary>
        private static double NiceStep(double raw)
        {
            if (raw <= 0)
                return 1;
            // For raw 182.5, log10 is about 2.26, so pow is 100 and n is 1.825, which rounds up to
            // 2 for a step of 200.
            var pow = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(raw)));
            var n = raw / pow;
            return (n <= 1 ? 1 : n <= 2 ? 2 : n <= 5 ? 5 : 10) * pow;
        }

        private static FormattedText Text(string text, double size, Brush brush,
            bool bold, double dpi)
        {
            // Null text is drawn as an empty string.
            return new FormattedText(text ?? "", CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, bold ? UiTypefaceBold : UiTypeface,
                size, brush, dpi);
        }
    }
}
