// The maker's o0 library (its DLL can't be had): written here with only the members the SDK uses.
using System.Collections.Generic;

namespace o0
{
    public static class Extension
    {
        /// <summary>0, 1, ..., count - 1 (nothing when count is 0 or less).</summary>
        public static IEnumerable<int> Range(this int count)
        {
            for (var i = 0; i < count; i++)
                yield return i;
        }
    }
}
