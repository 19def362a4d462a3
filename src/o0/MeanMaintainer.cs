// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using o0.Num;

namespace o0
{
    /// <summary>Running mean of the values added: Count of them, their Mean (default(T) before any).</summary>
    public class MeanMaintainer<T>
    {
        public int Count;
        public T Mean;

        public void Add(T value)
        {
            Count++;
            Mean = Num<T>.Plus(Mean, Num<T>.Rate(Num<T>.Minus(value, Mean), 1.0 / Count));
        }
    }
}
