// Stand-in for the Android OS classes the SDK reaches through the Android bridge:
// android.bluetooth.BluetoothAdapter (is there an adapter, is Bluetooth switched on) and
// android.os.Build$VERSION (the API level). The host sets the static fields to pick the phone.
using UnityEngine;

namespace Stubs.Android
{
    [JavaClass("android.bluetooth.BluetoothAdapter")]
    public class BluetoothAdapter
    {
        /// <summary>Host hook: false for a phone without Bluetooth.</summary>
        public static bool Present = true;
        /// <summary>Host hook: the Bluetooth switch.</summary>
        public static bool Enabled = true;

        private static readonly BluetoothAdapter defaultAdapter = new BluetoothAdapter();

        public static BluetoothAdapter getDefaultAdapter()
        {
            return Present ? defaultAdapter : null;
        }

        public bool isEnabled()
        {
            return Enabled;
        }
    }

    [JavaClass("android.os.Build$VERSION")]
    public class BuildVersion
    {
        /// <summary>The API level (31 = Android 12); the host may set it.</summary>
        public static int SDK_INT = 31;
    }
}
