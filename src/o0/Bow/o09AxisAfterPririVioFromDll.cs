/*
 * Holds nine-axis fusion state: the _9AxisPreProcessor that turns raw bytes into calibrated data,
 * one HardwareVariance tracker per sensor, the acc and mag identity vectors, and a history of
 * State snapshots. OnShot replays recent states pair by pair through Process9Axis and then stores
 * the shake and stillness parameters. CalVariance combines per-sensor variances into a state's
 * Variance and falls back to InitVariance, the smallest finite variance in the history, when a
 * value is not finite. Axis9Handler reads States and uses getLastState, OnShot and the identity
 * fields.
 */
using o0.Geometry;
using o0.IMU;
using o0.Num;
using System;
using System.Collections.Generic;
using System.Linq;

namespace o0.Bow
{


    /// <summary>
    /// 对9轴融合速度及数据有效性的评价
    /// </summary>
    public partial class o09AxisAfterPririVioFromDll
    {



        /// <summary>
        /// 处理得到四元数
        /// </summary>
        public _9AxisPreProcessor Attitude;
        public HardwareVariance GyrHardwareVariance;
        public HardwareVariance AccHardwareVariance;
        public HardwareVariance MagHardwareVariance;

        /// <summary>
        /// 抖动控制
        /// </summary>
        private int ShakeFrame;
        /// <summary>
        /// 静止探测
        /// </summary>
        private int AccVarianceInput;
        /// <summary>
        /// State fields start from these static defaults, not from the instance identity fields, so
        /// later identity changes do not alter where new states begin. The normalized (-1, 2, 0) is
        /// about (-0.447, 0.894, 0).
        /// </summary>
        static readonly Vector<double> AccIdentityDefault= new Vector<double>(0f, -1f, 0f);
        public Vector<double> AccIdentity = new Vector<double>(0, -1, 0);
        static readonly Vector<double> MagIdentityDefault= (new Vector<double>(-1f, 2f, 0)).Normalized;
        public Vector<double> MagIdentity = new Vector<double>(-1, 2, 0).Normalized;


        public class State
        {
            public Vector<double> Acc = AccIdentityDefault;
            public Vector<double> AccSmooth = AccIdentityDefault;
            public Vector<double> Mag = MagIdentityDefault;
            public Vector<double> MagSmooth = MagIdentityDefault;
            public Vector<double> Gyr;
            public Quaternion Qua = Quaternion.Identity;
            public Quaternion QuaSmooth = Quaternion.Identity;
            public double GapMS;
            public double TimeGap;
            public double Variance = 1;
            public double GyrVariance = 1;
            public double AccVariance = 1;
            public double MagVariance = 1;

            /// <summary>
            /// 九轴中，Qua和Gyr200000 Acc 800 Mag 4这些数据获得的各个欧拉角之间的夹角差值
            /// </summary>
            public int QuaAccMagCount;
            /// <summary>
            /// Qua与Acc和Mag求解得到夹角差值
            /// </summary>
            public Quaternion QuaAccMag = Quaternion.Identity;
            public double AccMagVariance = 1;
            public double TotalVariance = 1;

        }




        public List<State> States = new List<State>();
        public int StatesMaxCount = 1000;
        public double diff = 0.0001;

        public o09AxisAfterPririVioFromDll(
            Vector<int> GyrByteIndex = default,
            Vector<int> AccByteIndex = default,
            Vector<int> MagByteIndex = default)
        {
            // Default indexes are passed through unchanged to the preprocessor.
            Attitude = new _9AxisPreProcessor(GyrByteIndex, AccByteIndex, MagByteIndex, false);

            GyrHardwareVariance = new HardwareVariance(1000);
            AccHardwareVariance = new HardwareVariance(1000);

            MagHardwareVariance = new HardwareVariance(1000);
        }



        public void OnShot(int TrackBack, int ShakeFrame, int AccVarianceInput)
        {
            this.AccVarianceInput = AccVarianceInput;

            // TrackBack is clamped to the history size. With 100 requested and 40 states, start is
            // 0 and the 40 states give 39 consecutive (previous, current) pairs. An empty history
            // processes nothing.
            TrackBack = Math.Min(TrackBack, States.Count);
            var start = States.Count - TrackBack;
            State LastState = null;

            foreach(var i in TrackBack.Range())
            {
                var state = States[start + i];
                if (LastState != null)
                {
                    Process9Axis(LastState, state);
                }
                LastState = state;
            }

            // AccVarianceInput is set before the replay and ShakeFrame only after it.
            this.ShakeFrame = ShakeFrame;

           

            UnityEngine.Debug.Log("OnShot");
        }


        public double CalMagVariance(State Last,State state)
        {
          
        
            return 100;
        }


        public (double GyrVariance, double AccVariance, double MagVariance) CalVariance(State Last, State state)
        {
            var GyrVariance = CalGyrVariance(Last, state);
            var AccVariance = CalAccVariance(Last, state);
            var MagVariance = CalMagVariance(Last, state);

            if (double.IsInfinity(GyrVariance) || double.IsNaN(GyrVariance)) GyrVariance = InitVariance;
            if (double.IsInfinity(AccVariance) || double.IsNaN(AccVariance)) AccVariance = InitVariance;
            if (double.IsInfinity(MagVariance) || double.IsNaN(MagVariance)) MagVariance = InitVariance;

            var MagMax = Math.Max(AccVariance, MagVariance);
            // The combined value is G*M/(G+M), where M is the larger of the Acc and Mag variances,
            // so the result is below both G and M when they are positive. For example, G=2, Acc=3
            // and Mag=6 give M=6 and 12/8=1.5. A NaN or infinite result falls back to
            // InitVariance.
            state.Variance = GyrVariance * MagMax / (GyrVariance + MagMax);

            if (double.IsInfinity(state.Variance) || double.IsNaN(state.Variance)) state.Variance = InitVariance;

            return (GyrVariance, AccVariance, MagVariance);

        }

        public double InitVariance
        {
            get
            {
                // Starts at double.MaxValue, so an empty history or one with no finite variance
                // returns double.MaxValue.
                var Variance = double.MaxValue;

                foreach (var i in States)
                {
                    if (double.IsInfinity(i.Variance) || double.IsNaN(i.Variance)) continue;
                    if (Variance > i.Variance) Variance = i.Variance;
                }

                return Variance;
            }
        }

        public static double vari = 0.001;




        /// <summary>
        /// If any component is NaN or infinite, the whole quaternion is replaced by backUp, not
        /// just the bad component.
        /// </summary>
        public void QuaCheck(ref Quaternion quaternion, Quaternion backUp)
        {
            if (double.IsInfinity(quaternion.x) ||
                   double.IsInfinity(quaternion.y) ||
                   double.IsInfinity(quaternion.z) ||
                   double.IsInfinity(quaternion.w) ||
                   double.IsNaN(quaternion.x) ||
                   double.IsNaN(quaternion.y) ||
                   double.IsNaN(quaternion.z) ||
                   double.IsNaN(quaternion.w)
                   )
            {
                quaternion = backUp;
            }
        }


        public void Init()
        {
            // Sets every variance of the newest state to 1000. States.Last() throws
            // InvalidOperationException when States is empty.
            States.Last().AccVariance = 1000;
            States.Last().GyrVariance = 1000;
            States.Last().MagVariance = 1000;
            States.Last().AccMagVariance = 1000;
            States.Last().TotalVariance = 1000;
        }

        public State getLastState()
        {
            // Also throws on an empty history, which is why Axis9Handler.DoIdentity checks
            // States.Count first.
            return States.Last();
        }
    }
}
