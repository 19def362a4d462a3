// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using o0.Geometry;

namespace o0.IMU
{
    /// <summary>
    /// Turns the raw bytes of a 9-axis packet into the readings in the device's own axes:
    /// accelerometer in g (16 g per 32768), gyroscope in degrees/s (2000 per 32768) less the
    /// calibrated bias, magnetometer raw (onto the unit sphere once MagCalibrater is complete),
    /// and the time stamp in ms.
    /// A byte-index vector maps the three raw values onto x, y, z: each component is the 1-based
    /// number of the raw value, its sign the sign; (-3, -2, -1) gives x = -v3, y = -v2, z = -v1.
    /// </summary>
    public class _9AxisPreProcessor
    {
        const double AccScale = 16.0 / 32768;
        const double GyrScale = 2000.0 / 32768;

        Vector<int> GyrByteIndex;
        Vector<int> AccByteIndex;
        Vector<int> MagByteIndex;
        public ByteToShorts ByteToGyr = new ByteToShorts(3, false);
        public ByteToShorts ByteToAcc = new ByteToShorts(3, false);
        public ByteToShorts ByteToMag = new ByteToShorts(3, false);
        /// <summary>The two millisecond bytes of the time stamp come low byte first.</summary>
        public bool ByteReverseMS;
        public MeanMaintainer<Vector<double>> GyrCalibrater = new MeanMaintainer<Vector<double>>();
        public MagnetometerAutoCalibrater MagCalibrater = new MagnetometerAutoCalibrater(0.001, 1000, 0, 5);
        bool gyrCalibrate;

        /// <param name="GyrByteIndex">default: (1, 2, 3), the raw values as they come; so for the others.</param>
        public _9AxisPreProcessor(Vector<int> GyrByteIndex, Vector<int> AccByteIndex, Vector<int> MagByteIndex, bool ByteReverseMS)
        {
            var asTheyCome = new Vector<int>(1, 2, 3);
            this.GyrByteIndex = GyrByteIndex.Equals(default(Vector<int>)) ? asTheyCome : GyrByteIndex;
            this.AccByteIndex = AccByteIndex.Equals(default(Vector<int>)) ? asTheyCome : AccByteIndex;
            this.MagByteIndex = MagByteIndex.Equals(default(Vector<int>)) ? asTheyCome : MagByteIndex;
            this.ByteReverseMS = ByteReverseMS;
        }

        /// <summary>
        /// While true, every gyroscope reading goes into GyrCalibrater (whose mean is the bias taken
        /// off); turning it on starts a new mean.
        /// </summary>
        public bool GyrCalibrate
        {
            get => gyrCalibrate;
            set
            {
                if (value && !gyrCalibrate)
                    GyrCalibrater = new MeanMaintainer<Vector<double>>();
                gyrCalibrate = value;
            }
        }

        public Vector<double> ToGyr(byte[] bytes)
        {
            var gyr = Map(ByteToGyr.Convert(bytes), GyrByteIndex) * GyrScale;
            if (GyrCalibrate && double.IsFinite(gyr.x) && double.IsFinite(gyr.y) && double.IsFinite(gyr.z))
                GyrCalibrater.Add(gyr);
            return gyr - GyrCalibrater.Mean;
        }

        public Vector<double> ToAcc(byte[] bytes) => Map(ByteToAcc.Convert(bytes), AccByteIndex) * AccScale;

        public Vector<double> ToMag(byte[] bytes, double timestampMS) =>
            MagCalibrater.Update(Map(ByteToMag.Convert(bytes), MagByteIndex), timestampMS);

        /// <summary>minute, second, then the milliseconds in two bytes: ms since the hour began.</summary>
        public double ToMS(byte minute, byte second, byte ms1, byte ms2)
        {
            var ms = ByteReverseMS ? ms2 << 8 | ms1 : ms1 << 8 | ms2;
            return (minute * 60 + second) * 1000.0 + ms;
        }

        static Vector<double> Map(double[] raw, Vector<int> index) =>
            new Vector<double>(Pick(raw, index.x), Pick(raw, index.y), Pick(raw, index.z));

        static double Pick(double[] raw, int index) => index < 0 ? -raw[-index - 1] : raw[index - 1];
    }
}
