/*
 * Keeps the state history and variance bookkeeping for a nine-axis attitude estimator. Each State
 * holds one sample's sensor vectors, quaternions and variances. States keeps the recent ones;
 * OnShot replays them pairwise and InitVariance scans them for the smallest finite variance.
 * CalVariance combines gyroscope and acc/mag variances into a state's Variance, falling back to
 * InitVariance for non-finite values. Init and getLastState read the last State, so States must
 * not be empty when they run.
 */
namespace o0.Bow
{
    using System.Collections.Generic;
    using System.Linq;
    using o0.Geometry;
    using o0.IMU;
    using UnityEngine;
    using Enumerable = System.Linq.Enumerable;
    using Math = System.Math;
    using Quaternion = o0.Geometry.Quaternion;

    public partial class o09AxisAfterPririVioFromDll_SDK
    {
        /// <summary>
        /// State field defaults use these static copies, so changing the instance AccIdentity or
        /// MagIdentity does not change the defaults of new States.
        /// </summary>
        static readonly Vector<double> AccIdentityDefault = new(0, -1, 0);
        /// <summary>
        /// 方向 Z-Y
        /// </summary>
        public Vector<double> AccIdentity = new(0, -1, 0);
        /// <summary>
        /// Normalized to unit length, about (-0.447, 0.894, 0).
        /// </summary>
        static readonly Vector<double> MagIdentityDefault = new Vector<double>(-1, 2, 0).Normalized;
        /// <summary>
        /// 方向 X-Y
        /// </summary>
        public Vector<double> MagIdentity = new Vector<double>(-1, 2, 0).Normalized;
        public _9AxisPreProcessor Attitude;
        public HardwareVariance GyrHardwareVariance;
        public HardwareVariance AccHardwareVariance;
        public HardwareVariance MagHardwareVariance;
        public List<State> States = new();
        public int StatesMaxCount = 1000;// 用来存储最近States，以供校准

        public double diff = 0.0001;//来判断两个四原数是否不变的标准
        public static double vari = 0.001;
        int ShakeFrame;
        int AccVarianceInput;

        public o09AxisAfterPririVioFromDll_SDK(Vector<int> GyrByteIndex = default, Vector<int> AccByteIndex = default, Vector<int> MagByteIndex = default)
        {
            Attitude = new _9AxisPreProcessor(GyrByteIndex, AccByteIndex, MagByteIndex, false);

            GyrHardwareVariance = new HardwareVariance(1000);

            AccHardwareVariance = new HardwareVariance(1000);

            MagHardwareVariance = new HardwareVariance(1000);
        }

        public void OnShot(int TrackBack, int ShakeFrame, int AccVarianceInput)
        {
            this.AccVarianceInput = AccVarianceInput;
            // With 50 states and TrackBack 10, Skip is 40, and Process9Axis runs on pairs (40,41)
            // through (48,49), nine calls. A TrackBack above the count is clamped to it, and 0 or
            // 1 gives no calls.
            TrackBack = System.Math.Min(TrackBack, States.Count);
            var Skip = States.Count - TrackBack;
            State Last = null;
            foreach (var i in o0.Extension.Range(TrackBack))
            {
                var state = States[Skip + i];
                if (Last != null)
                    Process9Axis(Last, state);
                Last = state;
            }

            this.ShakeFrame = ShakeFrame;
            UnityEngine.Debug.Log("NotifyAxisOnShot");
        }

        /// <summary>
        /// 计算磁场方差
        /// </summary>
        /// <param name="Last"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public double CalMagVariance(State Last, State state)
        {
            return 100;
        }
        /// <summary>
        /// 计算方差
        /// </summary>
        /// <param name="Last"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public (double, double, double) CalVariance(State Last, State state)
        {
            var GyrVariance = CalGyrVariance(Last, state);
            var AccVariance = CalAccVariance(Last, state);
            var MagVariance = CalMagVariance(Last, state);
            if (double.IsInfinity(GyrVariance) || double.IsNaN(GyrVariance))
                GyrVariance = InitVariance;
            if (double.IsInfinity(AccVariance) || double.IsNaN(AccVariance))
                AccVariance = InitVariance;
            if (double.IsInfinity(MagVariance) || double.IsNaN(MagVariance))
                MagVariance = InitVariance;
            // The larger of the accelerometer and magnetometer variances stands for both.
            // Combining it with the gyroscope variance as a*b/(a+b) gives less than either; for
            // example, 1 and 100 give 100/101, about 0.99.
            var AM = Math.Max(AccVariance, MagVariance);
            state.Variance = GyrVariance * AM / (GyrVariance + AM);

            // Two zero inputs give 0/0, and two huge inputs overflow the product to infinity over
            // infinity, so the result is checked again.
            if (double.IsInfinity(state.Variance) || double.IsNaN(state.Variance))
                state.Variance = InitVariance;
            return (GyrVariance, AccVariance, MagVariance);
        }
        public void QuaCheck(ref Quaternion quaternion, Quaternion backUp)
        {
            // Any NaN or infinite component replaces the whole quaternion with backUp.
            if (!(!double.IsInfinity(quaternion.x) && !double.IsInfinity(quaternion.y) && !double.IsInfinity(quaternion.z) && !double.IsInfinity(quaternion.w)
                && !double.IsNaN(quaternion.x) && !double.IsNaN(quaternion.y) && !double.IsNaN(quaternion.z) && !double.IsNaN(quaternion.w)))
                quaternion = backUp;
        }

        public double InitVariance
        {
            get
            {
                // Starts at double.MaxValue, which is what is returned when States is empty or
                // holds no finite Variance.
                var Variance = double.MaxValue;
                foreach (var s in States)
                    if (!double.IsInfinity(s.Variance) && !double.IsNaN(s.Variance) && Variance > s.Variance)
                        Variance = s.Variance;
                return Variance;
            }
        }
        public void Init()
        {
            // Enumerable.Last throws InvalidOperationException when States is empty.
            States.Last().AccVariance = 1000;
            States.Last().GyrVariance = 1000;
            States.Last().MagVariance = 1000;
            States.Last().AccMagVariance = 1000;
            States.Last().TotalVariance = 1000;
        }

        public State getLastState()
        {
            return States.Last();
        }
        /// <summary>
        /// One sample. Acc, Mag and their smoothed copies start at the identity directions, both
        /// quaternions start at identity, each variance starts at 1, and Gyr has no initializer.
        /// </summary>
        public class State
        {
            public double TimeGap;
            public Vector<double> Acc = AccIdentityDefault;
            public Vector<double> Gyr;
            public double GapMS;
            public Vector<double> AccSmooth = AccIdentityDefault;
            public Vector<double> Mag = MagIdentityDefault;
            public Vector<double> MagSmooth = MagIdentityDefault;
            public Quaternion Qua = Quaternion.Identity;
            public Quaternion QuaSmooth = Quaternion.Identity;
            public double Variance = 1;
            public double GyrVariance = 1;
            public double AccVariance = 1;
            public double MagVariance = 1;

            public Quaternion QuaAccMag = Quaternion.Identity;
            public int QuaAccMagCount = 0;
            public double AccMagVariance = 1;
            public double TotalVariance = 1;
        }
    }
}
