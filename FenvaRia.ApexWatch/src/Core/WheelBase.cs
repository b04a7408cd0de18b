namespace FenvaRia.ApexWatch.Core
{
    /// <summary>A wheel base of the <see cref="WheelBases"/> catalogue and its peak torque.</summary>
    public sealed class WheelBase
    {
        public WheelBase(string id, double maxNm, bool isCustom)
        {
            Id = id;
            MaxNm = maxNm;
            IsCustom = isCustom;
        }

        public string Id { get; }
        public double MaxNm { get; }
        /// <summary>The custom entry takes its torque from the user's value.</summary>
        public bool IsCustom { get; }

        public string DisplayText
        {
            get { return IsCustom ? Loc.T("kcal_custom_base") : Id + " (" + WheelBases.FormatNm(MaxNm) + " Nm)"; }
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}
