// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using System;

namespace o0.IMU
{
    /// <summary>
    /// One 16-bit signed reading from two bytes: high byte first, or low byte first when Reverse.
    /// </summary>
    public class ByteToShort
    {
        /// <summary>The value of a reading; null gives the reading itself. (A record can only keep null.)</summary>
        public Func<short, double> Short;
        /// <summary>Dead band in counts: a reading nearer zero than MinCount reads 0 (0: none).</summary>
        public int MinCount;
        public bool Reverse;

        public ByteToShort(Func<short, double> Short, int MinCount, bool Reverse)
        {
            this.Short = Short;
            this.MinCount = MinCount;
            this.Reverse = Reverse;
        }

        public double Convert(byte first, byte second)
        {
            var reading = Reverse ? (short)(second << 8 | first) : (short)(first << 8 | second);
            if (Math.Abs((int)reading) < MinCount)
                reading = 0;
            return Short == null ? reading : Short(reading);
        }
    }
}
