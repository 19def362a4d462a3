// The maker's o0 library (its DLL can't be had): the missing half of the partial class, written
// here with only the members the SDK uses.
namespace o0.Bow
{
    using System;
    using o0.Geometry;
    using Quaternion = o0.Geometry.Quaternion;

    /// <summary>
    /// The fusion. The rotation R it reports is the device's pose: in the identity pose the
    /// processed accelerometer points along AccIdentity and the magnetometer along MagIdentity; a
    /// device in pose R reads R^-1 of both, and its gyroscope reads its turn rate (degrees/s) in its
    /// own axes, so that over dt the pose goes to R * AngleAxis(|w| dt, w). Each packet the pose is
    /// carried on by the gyroscope, then drawn toward the accelerometer+magnetometer pose by
    /// k = GyrVariance / (GyrVariance + max(AccVariance, MagVariance)) (a scalar Kalman step; the
    /// variances are in degrees^2).
    /// </summary>
    public partial class o09AxisAfterPririVioFromDll_SDK
    {
        /// <summary>Share of a new reading in AccSmooth / MagSmooth.</summary>
        const double SmoothRate = 0.1;
        /// <summary>Gyroscope scale error: the variance grows by (GyrScaleError * degrees turned)^2.</summary>
        const double GyrScaleError = 0.01;
        /// <summary>Accelerometer variance when |acc| is 1 g and it is steady.</summary>
        const double AccBaseVariance = 100;
        /// <summary>Distance of |acc| from 1 g (in g) that adds AccBaseVariance once more.</summary>
        const double AccLengthTolerance = 0.05;
        /// <summary>Accelerometer jitter variance (g^2) that adds AccBaseVariance once more.</summary>
        const double AccJitterTolerance = 0.0025;
        const double MSPerHour = 3600000;
        double LastMS;

        /// <summary>
        /// One packet: gyroscope, accelerometer and magnetometer bytes (six each) and the time stamp
        /// (minute, second, ms in two bytes). Returns the fused rotation.
        /// </summary>
        public Quaternion Update(byte[] gyr6, byte[] acc6, byte[] mag6, byte minute, byte second, byte ms1, byte ms2)
        {
            var ms = Attitude.ToMS(minute, second, ms1, ms2);
            var gap = States.Count == 0 ? 0 : ms - LastMS;
            if (gap < 0)
                gap += MSPerHour;
            LastMS = ms;

            var state = new State
            {
                Gyr = Attitude.ToGyr(gyr6),
                Acc = Attitude.ToAcc(acc6),
                Mag = Attitude.ToMag(mag6, ms),
                GapMS = gap,
                TimeGap = gap / 1000,
            };
            GyrHardwareVariance.Add(state.Gyr);
            AccHardwareVariance.Add(state.Acc);

            if (States.Count == 0)
            {
                state.AccSmooth = Blend(state.AccSmooth, state.Acc, 1);
                state.MagSmooth = Blend(state.MagSmooth, state.Mag, 1);
                var measured = AccMagAttitude(state.Acc, state.Mag);
                QuaCheck(ref measured, Quaternion.Identity);
                state.Qua = state.QuaAccMag = measured;
                state.AccVariance = CalAccVariance(null, state);
                state.MagVariance = CalMagVariance(null, state);
                state.AccMagVariance = state.Variance = state.TotalVariance = Math.Max(state.AccVariance, state.MagVariance);
            }
            else
            {
                Process9Axis(States[States.Count - 1], state);
            }

            States.Add(state);
            while (States.Count > StatesMaxCount)
                States.RemoveAt(0);
            if (ShakeFrame > 0)
                ShakeFrame--;
            return state.Qua;
        }

        /// <summary>Works out state's rotation and variances from Last's and state's readings.</summary>
        public void Process9Axis(State Last, State state)
        {
            var (GyrVariance, AccVariance, MagVariance) = CalVariance(Last, state);
            state.GyrVariance = GyrVariance;
            state.AccVariance = AccVariance;
            state.MagVariance = MagVariance;
            state.AccMagVariance = Math.Max(AccVariance, MagVariance);
            state.TotalVariance = state.Variance;

            var turn = Quaternion.AngleAxis(state.Gyr.Length * state.TimeGap, state.Gyr);
            var predicted = Last.Qua * turn;
            state.AccSmooth = Blend(turn.Inverse * Last.AccSmooth, state.Acc, SmoothRate);
            state.MagSmooth = Blend(turn.Inverse * Last.MagSmooth, state.Mag, SmoothRate);

            var measured = AccMagAttitude(state.Acc, state.Mag);
            state.QuaAccMag = measured;
            var qua = Quaternion.Slerp(predicted, measured, GyrVariance / (GyrVariance + state.AccMagVariance));
            QuaCheck(ref qua, Last.Qua);
            state.Qua = qua;
        }

        /// <summary>
        /// Variance of the gyroscope-carried rotation: Last's, grown by vari per ms, by the
        /// gyroscope's jitter over the gap, and by its scale error over the angle turned.
        /// </summary>
        public double CalGyrVariance(State Last, State state)
        {
            var turned = GyrScaleError * state.Gyr.Length * state.TimeGap;
            return Last.Variance + vari * state.GapMS
                + GyrHardwareVariance.Variance * state.TimeGap * state.TimeGap + turned * turned;
        }

        /// <summary>
        /// Variance of the accelerometer's tilt: AccVarianceInput for ShakeFrame packets after a
        /// shot; otherwise it grows as |acc| leaves 1 g and as the accelerometer jitters.
        /// </summary>
        public double CalAccVariance(State Last, State state)
        {
            if (ShakeFrame > 0)
                return AccVarianceInput;
            var off = (state.Acc.Length - 1) / AccLengthTolerance;
            return AccBaseVariance * (1 + off * off + AccHardwareVariance.Variance / AccJitterTolerance);
        }

        /// <summary>
        /// Makes the current pose the identity: AccIdentity and MagIdentity become the current
        /// (smoothed) readings, and every kept rotation is turned so that the newest is the identity.
        /// </summary>
        public void SetIdentity()
        {
            if (States.Count == 0)
                return;
            var last = States[States.Count - 1];
            AccIdentity = last.AccSmooth.Normalized;
            MagIdentity = last.MagSmooth.Normalized;
            var rebase = last.Qua.Inverse;
            foreach (var s in States)
            {
                s.Qua = rebase * s.Qua;
                s.QuaAccMag = rebase * s.QuaAccMag;
            }
            last.Qua = Quaternion.Identity;
            last.QuaAccMag = Quaternion.Identity;
        }

        /// <summary>
        /// The rotation that takes acc onto AccIdentity and then turns about AccIdentity until mag
        /// lies in the half-plane of AccIdentity and MagIdentity.
        /// </summary>
        Quaternion AccMagAttitude(Vector<double> acc, Vector<double> mag)
        {
            var tilt = Quaternion.FromToRotation(acc, AccIdentity);
            var up = AccIdentity.Normalized;
            var m = tilt * mag;
            var from = m - up * Vector<double>.Dot(m, up);
            var to = MagIdentity - up * Vector<double>.Dot(MagIdentity, up);
            var angle = Math.Atan2(Vector<double>.Dot(up, Vector<double>.Cross(from, to)), Vector<double>.Dot(from, to));
            return Quaternion.AngleAxis(angle * 180 / Math.PI, up) * tilt;
        }

        /// <summary>smooth moved toward now by rate; a non-finite side gives the other.</summary>
        static Vector<double> Blend(Vector<double> smooth, Vector<double> now, double rate)
        {
            if (!IsFinite(now))
                return smooth;
            if (!IsFinite(smooth))
                return now;
            return smooth + (now - smooth) * rate;
        }

        static bool IsFinite(Vector<double> v) => double.IsFinite(v.x) && double.IsFinite(v.y) && double.IsFinite(v.z);
    }
}
