using System;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>The best day, week, month or year of the calorie history: its start and its kcal.</summary>
    public sealed class KcalRecord
    {
        public DateTime Start { get; set; }
        public double Value { get; set; }
    }
}
