/*
 * Pairs a brush with caption text and has no behaviour of its own.
 */
using System.Windows.Media;

namespace FenvaRia.ApexWatch.UI
{
    public sealed class LegendItem
    {
        public Brush Brush { get; set; }
        public string Text { get; set; }
    }
}
