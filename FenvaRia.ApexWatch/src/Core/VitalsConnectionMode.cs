namespace FenvaRia.ApexWatch.Core
{
    /// <summary>How the watch reaches the PC; Wifi is the default of a new settings file.</summary>
    public enum VitalsConnectionMode
    {
        Wifi = 0,
        Bluetooth = 1,
    }
}
