/*
 * Android helpers, reached through AndroidJavaClass and Unity's Android permission API, that the
 * connect flow uses to check the Bluetooth adapter and to obtain permissions before scanning.
 * Requests are asynchronous and chained: the location permissions are requested first, and only
 * when all of them are granted are the Bluetooth ones requested, with the caller's callbacks
 * invoked at the end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelraLio
{
    public class BluetoothHelperAndroid_SDK
    {
        /// <summary>
        /// Returns false both when the device reports no default adapter and when the adapter is
        /// switched off.
        /// </summary>
        public static bool IsBluetoothEnabled()
        {
            using (var btAdapterClass = new AndroidJavaClass("android.bluetooth.BluetoothAdapter"))
            {
                using (var btAdapter = btAdapterClass.CallStatic<AndroidJavaObject>("getDefaultAdapter"))
                {
                    if (btAdapter == null)
                    {
                        Debug.Log("当前设备不支持蓝牙功能");
                        return false;
                    }
                    return btAdapter.Call<bool>("isEnabled");
                }
            }
        }

        /// <summary>
        /// False means nothing needs requesting and the caller continues synchronously; true means
        /// a request chain has started and only the callbacks will continue the flow.
        /// </summary>
        public static bool RequestBluetoothPermissions(UnityEngine.Events.UnityAction onAllGranted, UnityEngine.Events.UnityAction<string> onDenied)
        {
            using (var versionClass = new AndroidJavaClass("android.os.Build$VERSION"))
            {
                var SDK_INT = versionClass.GetStatic<int>("SDK_INT");
                var locationPermissions = new List<string>();
                var bluetoothPermissions = new List<string>();
                // Below API level 23 both lists stay empty, so the grant check passes and the
                // method returns false at once.
                if (SDK_INT >= 23)
                {
                    locationPermissions.Add("android.permission.ACCESS_COARSE_LOCATION");
                    locationPermissions.Add("android.permission.ACCESS_FINE_LOCATION");
                    // Before level 31 the legacy BLUETOOTH and BLUETOOTH_ADMIN pair is requested;
                    // from 31 on, the SCAN, ADVERTISE and CONNECT trio.
                    if (SDK_INT < 31)
                    {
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
                RequestUserPermissions(locationPermissions.ToArray(), () =>
                {
                    RequestUserPermissions(bluetoothPermissions.ToArray(), onAllGranted, onDenied);
                }, onDenied);
                return true;
            }
        }


        /// <summary>
        /// Returns true for an empty list.
        /// </summary>
        private static bool IsPermissionsGranted(List<string> permissions)
        {
            foreach (var p in permissions)
                if (!UnityEngine.Android.Permission.HasUserAuthorizedPermission(p))
                    return false;
            return true;
        }

        private static void RequestUserPermissions(string[] permissions, UnityEngine.Events.UnityAction onAllGranted, UnityEngine.Events.UnityAction<string> onDenied)
        {
            // Shared by both denial handlers, so onDenied runs at most once per request even if
            // several permissions are refused.
            bool hasExecuteOnDenied = false;
            //前面直接授权一些权限了，防止了上面几个权限提示重叠出现
            List<string> permissionsNeedRequest = new List<string>();

            //过滤掉已经授权的权限
            foreach (var p in permissions)
                if (!UnityEngine.Android.Permission.HasUserAuthorizedPermission(p))
                    permissionsNeedRequest.Add(p);


            // When every permission was already granted, onAllGranted runs synchronously inside
            // this call.
            if (permissionsNeedRequest.Count > 0)
            {
                var callbacks = new UnityEngine.Android.PermissionCallbacks();

                callbacks.PermissionGranted += (permission) =>
                {
                    Debug.Log($"用户同意{permission}");
                    // Each grant removes its entry; onAllGranted runs only when the last
                    // outstanding permission is granted, so after any denial it never runs for
                    // this request.
                    permissionsNeedRequest.Remove(permission);
                    if (permissionsNeedRequest.Count == 0)
                        onAllGranted?.Invoke();
                };

                callbacks.PermissionDenied += (permission) =>
                {
                    Debug.LogWarning($"用户拒绝{permission}");
                    if (!hasExecuteOnDenied)
                    { 
                        hasExecuteOnDenied = true;
                        onDenied?.Invoke(permission);
                    }
                };

                callbacks.PermissionDeniedAndDontAskAgain += (permission) =>
                {
                    Debug.LogWarning($"用户拒绝且要求不再询问{permission}");
                    if (!hasExecuteOnDenied)
                    {
                        hasExecuteOnDenied = true;
                        onDenied?.Invoke(permission);
                    }
                };

                UnityEngine.Android.Permission.RequestUserPermissions(permissionsNeedRequest.ToArray(), callbacks);
            }
            else
                onAllGranted?.Invoke();
        }
    }
}
