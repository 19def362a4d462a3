// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using o0.Geometry;

namespace o0.IMU
{
    /// <summary>
    /// The jitter of a sensor: the mean of |v(t) - v(t-1)|^2 / 2 over its readings (the noise
    /// variance when the signal itself is smooth), over all readings until MaxCount of them, then a
    /// running average weighted as MaxCount readings.
    /// </summary>
    public class HardwareVariance
    {
        public double Variance;
        readonly int MaxCount;
        int Count;
        Vector<double>? Last;

        public HardwareVariance(int MaxCount)
        {
            this.MaxCount = MaxCount;
        }

        public void Add(Vector<double> value)
        {
            if (!double.IsFinite(value.x) || !double.IsFinite(value.y) || !double.IsFinite(value.z))
                return;
            if (Last is Vector<double> last)
            {
                var d = value - last;
                if (Count < MaxCount)
                    Count++;
                Variance += (Vector<double>.Dot(d, d) / 2 - Variance) / Count;
            }
            Last = value;
        }
    }
}
