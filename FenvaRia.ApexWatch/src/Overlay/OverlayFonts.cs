using System.Collections.Generic;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Overlay
{
    public enum OverlayPart
    {
        /// <summary>Heart rate, and the calories unless they are shown apart.</summary>
        Main,
        /// <summary>The calories alone (OverlaySeparate).</summary>
        Calories,
    }

    /// <summary>Fonts offered for the overlay: fonts every Windows PC has; entry 0 is the default.</summary>
    public static class OverlayFonts
    {
        private static readonly string[] Families =
        {
            "Segoe UI", "Segoe UI Semibold", "Segoe UI Black", "Arial", "Arial Black", "Calibri", "Cambria",
            "Bahnschrift", "Segoe UI Semilight", "Consolas", "Courier New", "Georgia", "Impact", "Lucida Console",
            "Tahoma", "Trebuchet MS", "Verdana", "Times New Roman", "Franklin Gothic Medium", "Candara", "Corbel",
        };

        public static List<string> DisplayNames()
        {
            var names = new List<string> { Loc.T("ov_font_default") };
            for (int i = 1; i < Families.Length; i++) names.Add(Families[i]);
            return names;
        }

        /// <summary>The font at that index; an index out of range gives the default.</summary>
        public static FontFamily Get(int index)
        {
            return new FontFamily(Families[index >= 0 && index < Families.Length ? index : 0]);
        }
    }
}
