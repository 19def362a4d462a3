/*
 * Wraps Android Java calls for the Bluetooth connect flow: one checks that a default adapter
 * exists and is enabled, the other requests runtime permissions. Permissions are asked in two
 * rounds, location first and Bluetooth only after all location ones are granted, and the return
 * value of RequestBluetoothPermissions tells the caller whether it must wait for the callbacks.
 */
using UnityEngine;
using UnityEngine.Android;
using UnityEngine.Events;
using System.Collections.Generic;

namespace BelraLio
{
    public class BluetoothHelperAndroid
    {
        /// <summary>
        /// Returns false both when the device has no default adapter and when the adapter is off.
        /// </summary>
        public static bool IsBluetoothEnabled()
        {
            using var btAdapterClass = new AndroidJavaClass("android.bluetooth.BluetoothAdapter");
            using var btAdapter =
                btAdapterClass.CallStatic<AndroidJavaObject>("getDefaultAdapter");
            if (btAdapter == null)
            {
                Debug.Log("当前设备不支持蓝牙功能");
                return false;
            }

            return btAdapter.Call<bool>("isEnabled");
        }

        /// <summary>
        /// Returns false when every needed permission is already held, and then calls neither
        /// callback; returns true once a request starts, after which onAllGranted or onDenied
        /// reports the outcome. Below API 23 both lists are empty, so it always returns false
        /// there.
        /// </summary>
        public static bool RequestBluetoothPermissions(UnityAction onAllGranted, UnityAction<string> onDenied)
        {
            using (var version = new AndroidJavaClass("android.os.Build$VERSION"))
            {
                var sdkInt = version.GetStatic<int>("SDK_INT");

                List<string> locationPermissions = new List<string>();
                if (sdkInt >= 23) //6.0
                {
                    //定位权限
                    locationPermissions.Add("android.permission.ACCESS_COARSE_LOCATION");
                    locationPermissions.Add("android.permission.ACCESS_FINE_LOCATION");
                }

                List<string> bluetoothPermissions = new List<string>();
                if (sdkInt >= 23) //6.0
                {
                    //蓝牙权限
                    if (sdkInt < 31) //12.0
                    {
                        // API 23 to 30 use the legacy BLUETOOTH and BLUETOOTH_ADMIN permissions;
                        // 31 and up need SCAN, ADVERTISE and CONNECT instead.
                        bluetoothPermissions.Add("android.permission.BLUETOOTH");
                        bluetoothPermissions.Add("android.permission.BLUETOOTH_ADMIN");
                    }
                    else
                    {
                        bluetoothPermissions.Add("android.permission.BLUETOOTH_SCAN");
                        bluetoothPermissions.Add("android.permission.BLUETOOTH_ADVERTISE");
                        bluetoothPermissions.Add("android.permission.BLUETOOTH_CONNECT");
                    }
                }

                if (IsPermissionsGranted(locationPermissions) && IsPermissionsGranted(bluetoothPermissions))
                {
                    return false;
                }

                // The Bluetooth round starts only from the location round's all-granted callback;
                // both rounds share onDenied.
                RequestUserPermissions(locationPermissions.ToArray(), () =>
                {
                    RequestUserPermissions(bluetoothPermissions.ToArray(), onAllGranted, onDenied);
                }, onDenied);
            }

            return true;
        }
        
        private static bool IsPermissionsGranted(List<string> permissions)
        {
            foreach (var permission in permissions)
            {
                if (!Permission.HasUserAuthorizedPermission(permission))
                {
                    return false;
                }
            }

            return true;
        }

        private static void RequestUserPermissions(string[] permissions, UnityAction onAllGranted, UnityAction<string> onDenied)
        {
            // Per-call flag so onDenied fires at most once, even if several permissions in one
            // request are refused.
            bool hasExecuteOnDenied = false;
            var permissionsNeedRequest = new List<string>();
            foreach (var permission in permissions)
            {
                if (!Permission.HasUserAuthorizedPermission(permission))
                {
                    permissionsNeedRequest.Add(permission);
                }
            }

            // Only missing permissions are requested; each grant removes its name, so onAllGranted
            // fires on the last grant, e.g. two missing permissions need two grant callbacks. With
            // nothing missing it is called at once.
            if (permissionsNeedRequest.Count > 0)
            {
                var callback = new PermissionCallbacks();
                callback.PermissionGranted += permission =>
                {
                    Debug.Log("用户同意" + permission);
                    permissionsNeedRequest.Remove(permission);
                    if (permissionsNeedRequest.Count == 0)
                    {
                        onAllGranted?.Invoke();
                    }
                };
                callback.PermissionDenied += permission =>
                {
                    Debug.LogWarning("用户拒绝" + permission);
                    if (!hasExecuteOnDenied)
                    {
                        hasExecuteOnDenied = true;
                        onDenied?.Invoke(permission);
                    }
                };
                callback.PermissionDeniedAndDontAskAgain += permission =>
                {
                    Debug.LogWarning("用户拒绝且要求不再询问" + permission);
                    if (!hasExecuteOnDenied)
                    {
                        hasExecuteOnDenied = true;
                        onDenied?.Invoke(permission);
                    }
                };
                Permission.RequestUserPermissions(permissionsNeedRequest.ToArray(), callback);
            }
            else
            {
                onAllGranted?.Invoke();
            }
        }
    }
}
