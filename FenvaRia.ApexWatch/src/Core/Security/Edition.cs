namespace FenvaRia.ApexWatch.Core.Security
{
    /// <summary>
    /// Edizione del plugin, fissata in compilazione: con licenza
    /// (Licensed = true) o libera.
    /// </summary>
    public static class Edition
    {
        /// <summary>
        /// Fixed at compile time. When false, LicenseService.Load does nothing and IsUsable is
        /// always true.
        /// </summary>
        public static readonly bool Licensed = true;

        /// <summary>
        /// Nome dell'edizione.
        /// </summary>
        public static string Name
        {
            get { return Licensed ? "Licenza" : "Libera"; }
        }
    }
}
