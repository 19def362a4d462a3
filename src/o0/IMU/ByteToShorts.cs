// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
namespace o0.IMU
{
    /// <summary>Several 16-bit readings in a row, two bytes each, one ByteToShort per reading.</summary>
    public class ByteToShorts
    {
        public ByteToShort[] ByteToShort;

        public ByteToShorts(int count, bool Reverse)
        {
            ByteToShort = new ByteToShort[count];
            foreach (var i in count.Range())
                ByteToShort[i] = new ByteToShort(null, 0, Reverse);
        }

        public double[] Convert(byte[] bytes)
        {
            var values = new double[ByteToShort.Length];
            foreach (var i in values.Length.Range())
                values[i] = ByteToShort[i].Convert(bytes[2 * i], bytes[2 * i + 1]);
            return values;
        }
    }
}
