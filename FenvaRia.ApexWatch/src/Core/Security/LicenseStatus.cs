namespace FenvaRia.ApexWatch.Core.Security
{
    /// <summary>State of the licence; NotActivated (0) is what the free edition keeps.</summary>
    public enum LicenseStatus
    {
        NotActivated = 0,
        Active,
        Expired,
        Invalid,
        Revoked,
        LicenseExpired,
    }
}
