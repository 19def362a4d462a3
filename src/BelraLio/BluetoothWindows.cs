/*
 * Bundles delegates for a Windows Bluetooth bridge: the connect, disconnect and write functions
 * return bool, and callbacks cover scan end, connection and characteristic changes; IsWindows is
 * true only in the Windows player or editor.
 */
using System;
using UnityEngine;

namespace BelraLio
{
    public class BluetoothWindows
    {
        public Func<bool> Connect;
        public Func<bool> Disconnect;
        public Func<string, bool> Write;
        public Func<byte[], bool> WriteByte;
        public Action<bool> OnScanEnded;    // 是否扫描到了设备
        public Action OnConnected;
        public Action OnConnectionFailed;   // 没连上设备
        public Action<string, byte[]> OnCharacteristicChanged;

        public static bool IsWindows()
        {
            // 这两个平台都算做Windows蓝牙APP。
            return Application.platform == RuntimePlatform.WindowsPlayer ||
                   Application.platform == RuntimePlatform.WindowsEditor;
        }
    }
}
