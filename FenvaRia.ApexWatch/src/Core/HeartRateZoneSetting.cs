namespace FenvaRia.ApexWatch.Core
{
    /// <summary>One heart rate zone: name, lower bound and colour ("#RRGGBB").</summary>
    public sealed class HeartRateZoneSetting
    {
        public string Name { get; set; } = "";
        public int MinBpm { get; set; }
        public string Color { get; set; } = "";

        public HeartRateZoneSetting Clone()
        {
            return new HeartRateZoneSetting { Name = Name, MinBpm = MinBpm, Color = Color };
        }
    }
}
