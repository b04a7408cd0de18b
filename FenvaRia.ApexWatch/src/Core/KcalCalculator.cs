using System;
using System.Globalization;
using System.Linq;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// Body data and rig settings used by the burned energy estimate (<see cref="KcalCalculator"/>).
    /// </summary>
    public sealed class KcalProfile
    {
        public bool Male { get; set; } = true;
        /// <summary>Age in years.</summary>
        public int Age { get; set; } = 35;
        /// <summary>kg.</summary>
        public double WeightKg { get; set; } = 75;
        /// <summary>cm.</summary>
        public int HeightCm { get; set; } = 175;
        /// <summary>Peak steering torque of the wheel base (N·m); the steering calorie term assumes 25 % of it while driving.</summary>
        public double MaxNm { get; set; } = 5;

        public bool Dynamic { get; set; }

        public static KcalProfile FromSettings(ApexWatchSettings s)
        {
            if (s == null) return new KcalProfile();
            return new KcalProfile
            {
                Male = s.KcalSex != "F",
                Age = s.KcalAge,
                WeightKg = s.KcalWeightKg,
                HeightCm = s.KcalHeightCm,
                MaxNm = WheelBases.MaxNmOf(s.KcalWheelBase, s.KcalCustomNm),
                Dynamic = s.KcalDynamicRig,
            };
        }

        public string Summary
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2:0.#}kg {3}cm {4:0.#}Nm {5}",
                    Male ? "M" : "F", Age, WeightKg, HeightCm, MaxNm, Dynamic ? "dynamic" : "static");
            }
        }
    }

    /// <summary>
    /// Burned energy estimate, kcal per minute:
    ///
    /// • body part — the larger of the Keytel et al. 2005 heart-rate estimate
    ///   male   (0.6309·HR + 0.1988·W + 0.2017·A − 55.0969) / 4.184
    ///   female (0.4472·HR − 0.1263·W + 0.074·A − 20.4022) / 4.184
    ///   and the resting BMR (Mifflin-St Jeor, /1440) times <see cref="SeatedRestFactor"/>; without a heart rate only the latter.
    ///
    /// • steering part (driving only) — T · 1.5 rad/s / 0.20 efficiency J/s, ×60/4184 → kcal/min, with T = 25 % of the configured peak torque.
    ///
    /// Dynamic rigs multiply the sum by <see cref="DynamicMultiplier"/>.
    /// Energy of a session = Σ K · min(Δt, 1 s)/60 over the samples ("driving" = speed above 5 km/h and not in pit).
    /// </summary>
    public static class KcalCalculator
    {
        /// <summary>Fraction of the configured peak wheel torque assumed as steering torque.</summary>
        public const double DrivingTorqueShare = 0.25;
        /// <summary>Assumed angular speed of the wheel while driving (rad/s).</summary>
        public const double SteeringSpeedRadPerSec = 1.5;
        /// <summary>Gross efficiency of the muscles moving the wheel.</summary>
        public const double MuscleEfficiency = 0.2;
        /// <summary>Multiplier applied to the whole estimate on a dynamic rig.</summary>
        public const double DynamicMultiplier = 1.4;
        /// <summary>Multiplier on the resting BMR used as the seated floor of the body part.</summary>
        public const double SeatedRestFactor = 1.30;

        private const double KjPerKcal = 4.184;

        /// <summary>Resting (BMR) kcal per minute (Mifflin-St Jeor), with a floor of 800 kcal/day.</summary>
        public static double RestingPerMinute(KcalProfile p)
        {
            // Mifflin-St Jeor BMR. Example: male, 75 kg, 175 cm, 35 years gives 750 + 1093.75 −
            // 175 + 5 = 1673.75 kcal/day.
            double bmr = 10 * p.WeightKg + 6.25 * p.HeightCm - 5 * p.Age + (p.Male ? 5 : -161);
            // With the 800 kcal/day floor, a very low BMR still yields 0.556 kcal/min. Dividing by
            // 1440 (minutes per day) gives 1.16 kcal/min for the example above.
            return Math.Max(800.0, bmr) / 1440.0;
        }

        /// <summary>Keytel heart-rate kcal per minute (gross, unclamped).</summary>
        public static double HeartRatePerMinute(KcalProfile p, int heartRate)
        {
            // This is not clamped, so low heart rates can give negative values. PerMinute covers
            // that by taking the larger of this and the seated floor.
            return (p.Male
                ? -55.0969 + 0.6309 * heartRate + 0.1988 * p.WeightKg + 0.2017 * p.Age
                : -20.4022 + 0.4472 * heartRate - 0.1263 * p.WeightKg + 0.074 * p.Age) / KjPerKcal;
        }

        /// <summary>Steering torque used by the estimate (N·m).</summary>
        public static double DrivingTorque(KcalProfile p) => Math.Max(0.0, p.MaxNm) * DrivingTorqueShare;

        /// <summary>Steering kcal per driving-minute: T·1.5 rad/s / 0.20 J/s, ×60/4184.</summary>
        public static double SteeringPerMinute(KcalProfile p) =>
            DrivingTorque(p) * SteeringSpeedRadPerSec / MuscleEfficiency * 60.0 / 4184.0;

        /// <summary>Full estimate kcal per minute.</summary>
        public static double PerMinute(KcalProfile p, int heartRate, bool driving)
        {
            // Seated floor. With the example profile it is 1.16 × 1.30 ≈ 1.51 kcal/min.
            double seated = RestingPerMinute(p) * SeatedRestFactor;
            double total = heartRate > 0 ? Math.Max(HeartRatePerMinute(p, heartRate), seated) : seated;
            if (driving) total += SteeringPerMinute(p);
            // The dynamic multiplier scales the whole total, including the steering term.
            if (!p.Dynamic) return total;
            return total * DynamicMultiplier;
        }

        /// <param name="speedKmh">Current car speed, km/h.</param>
        /// <param name="inPit">True while the car is in the pit.</param>
        public static bool IsDriving(double speedKmh, bool inPit)
            => !inPit && speedKmh > 5;

        /// <summary>Energy for a recorded session (kcal), stepping sample to sample and capping each step at 1 s.</summary>
        public static double ComputeSession(SessionData d, KcalProfile p)
        {
            if (d == null || p == null || d.Count == 0) return 0;
            double total = 0;
            for (int i = 1; i < d.Count; i++)
            {
                // Steps that are zero or negative (out of order or duplicate timestamps) add
                // nothing. Longer gaps count as 1 s, so a pause in recording does not add energy.
                float dt = d.T[i] - d.T[i - 1];
                if (dt <= 0) continue;
                if (dt > 1) dt = 1;
                bool drive = IsDriving(d.Speed[i], d.Pit[i] != 0);
                // The state of the later sample is used for the whole step. The first sample only
                // provides the starting time.
                total += PerMinute(p, d.Hr[i], drive) * dt / 60.0;
            }
            return total;
        }
    }
}
