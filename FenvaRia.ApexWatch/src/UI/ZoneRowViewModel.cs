using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.UI
{
    /// <summary>
    /// One row of the zone editor: name, minimum bpm and colour as editable text. Every edit
    /// calls back the settings view model, which validates and applies the whole set.
    /// </summary>
    public sealed class ZoneRowViewModel : INotifyPropertyChanged
    {
        private readonly Action<ZoneRowViewModel> _changed;
        private string _name = "";
        private string _minBpmText = "";
        private string _colorText = "";
        private string _rangeText = "";

        public ZoneRowViewModel(int index, HeartRateZoneSetting zone, Action<ZoneRowViewModel> changed)
        {
            Index = index;
            _changed = changed;
            Load(zone);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int Index { get; }

        /// <summary>"Z1".."Z5": the row's label, also used in the error texts.</summary>
        public string Label => "Z" + (Index + 1);

        public string Name
        {
            get => _name;
            set => Edit(ref _name, value);
        }

        public string MinBpmText
        {
            get => _minBpmText;
            set => Edit(ref _minBpmText, value);
        }

        public string ColorText
        {
            get => _colorText;
            set
            {
                Edit(ref _colorText, value);
                OnPropertyChanged(nameof(CurrentColor));
                OnPropertyChanged(nameof(SwatchBrush));
            }
        }

        /// <summary>Range of bpm the zone covers, set by the settings view model.</summary>
        public string RangeText
        {
            get => _rangeText;
            set { _rangeText = value ?? ""; OnPropertyChanged(); }
        }

        /// <summary>The colour typed in, or the zone's default colour while it does not parse.</summary>
        public Color CurrentColor => HeartRateZones.ColorOrDefault(_colorText,
            HeartRateZones.ColorOrDefault(HeartRateZones.DefaultColors[Index % HeartRateZones.DefaultColors.Length], Colors.White));

        public Brush SwatchBrush
        {
            get
            {
                var brush = new SolidColorBrush(CurrentColor);
                brush.Freeze();
                return brush;
            }
        }

        /// <summary>Shows a zone without calling back (the caller applies the set itself).</summary>
        public void Load(HeartRateZoneSetting zone)
        {
            _name = zone?.Name ?? "";
            _minBpmText = zone != null ? zone.MinBpm.ToString(CultureInfo.InvariantCulture) : "";
            _colorText = zone?.Color ?? "";
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(MinBpmText));
            OnPropertyChanged(nameof(ColorText));
            OnPropertyChanged(nameof(CurrentColor));
            OnPropertyChanged(nameof(SwatchBrush));
        }

        /// <summary>The row as a zone, or false with the reason.</summary>
        public bool TryGetZone(out HeartRateZoneSetting zone, out string error)
        {
            zone = null;
            if (string.IsNullOrWhiteSpace(_name))
            {
                error = Loc.F("zone_err_name_fmt", Label);
                return false;
            }
            if (!int.TryParse((_minBpmText ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int bpm)
                || bpm < 30 || bpm > 240)
            {
                error = Loc.F("zone_err_bpm_fmt", Label);
                return false;
            }
            if (!HeartRateZones.TryParseColor(_colorText, out Color color))
            {
                error = Loc.F("zone_err_color_fmt", Label);
                return false;
            }
            error = null;
            zone = new HeartRateZoneSetting { Name = _name.Trim(), MinBpm = bpm, Color = HeartRateZones.ToHex(color) };
            return true;
        }

        /// <summary>Colours for ColorDialog.CustomColors: at most 16, as 0x00BBGGRR.</summary>
        public static int[] DialogCustomColors(IEnumerable<string> hexes)
        {
            return (hexes ?? Enumerable.Empty<string>())
                .Select(h => HeartRateZones.TryParseColor(h, out Color c) ? (int?)(c.R | (c.G << 8) | (c.B << 16)) : null)
                .Where(v => v.HasValue)
                .Select(v => v.Value)
                .Take(16)
                .ToArray();
        }

        private void Edit(ref string field, string value, [CallerMemberName] string name = null)
        {
            value = value ?? "";
            if (field == value) return;
            field = value;
            OnPropertyChanged(name);
            _changed?.Invoke(this);
        }

        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
