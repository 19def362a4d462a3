// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace o0.IMU
{
    /// <summary>
    /// A 16-bit signed reading from two bytes (low byte first when Reverse) with a spike guard: once
    /// Count values are held, a value farther than ThresholdRate standard deviations from their mean
    /// reads as that mean. Every value joins the window, so a lasting step gets through.
    /// </summary>
    public class ByteToShortByVariance
    {
        public int Count;
        public bool Reverse;
        /// <summary>The value of a reading; null gives the reading itself. (A record can only keep null.)</summary>
        public Func<short, double> Short;
        public double ThresholdRate;
        readonly Queue<double> Window = new Queue<double>();

        public ByteToShortByVariance(int Count, bool Reverse, double ThresholdRate)
        {
            this.Count = Count;
            this.Reverse = Reverse;
            this.ThresholdRate = ThresholdRate;
        }

        public double Convert(byte first, byte second)
        {
            var reading = Reverse ? (short)(second << 8 | first) : (short)(first << 8 | second);
            var value = Short == null ? reading : Short(reading);
            var result = value;
            if (Window.Count >= Count && Count > 1)
            {
                var mean = Window.Average();
                var deviation = Math.Sqrt(Window.Sum(v => (v - mean) * (v - mean)) / (Window.Count - 1));
                if (Math.Abs(value - mean) > ThresholdRate * deviation)
                    result = mean;
            }
            Window.Enqueue(value);
            while (Window.Count > Count)
                Window.Dequeue();
            return result;
        }
    }
}
