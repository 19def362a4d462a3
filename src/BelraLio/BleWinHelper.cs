/*
 * Runs a Windows BLE connection through BleApi on a Unity component and exposes it to a
 * BluetoothWindows object. RegisterTo creates the component on a child GameObject, points the
 * BluetoothWindows delegates at Connect, Disconnect, Write and WriteByte, and forwards its scan,
 * connect, failure and data events. Connect starts a device scan. Update polls BleApi every frame
 * and picks a device by name filter or by MAC. When the scan reports FINISHED, a coroutine scans
 * services and characteristics, subscribes to the notify characteristic and raises OnConnected.
 * Received data, errors and the LateUpdate heartbeat are then watched each frame, and any failure
 * goes through HandleConnectFail, which disconnects and resets all state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BelraLio
{
    public class BleWinHelper : MonoBehaviour
    {
        /// <summary>
        /// Replaced by RegisterTo with the logTip plus a colon, and prefixed to every log line.
        /// </summary>
        public string LogTag = "[BleWinHelper]";
        //GUID规范 https://learn.microsoft.com/zh-cn/windows/win32/bluetooth/support-for-standard-bluetooth-profiles-services-and-characteristics
        private string targetService = "{0000fff0-0000-1000-8000-00805f9b34fb}";
        /// <summary>
        /// The collected characteristic list is compared against these two strings, and both must
        /// be present before subscribing: notify for incoming data, write for Write and WriteByte.
        /// </summary>
        private string targetCharacteristicsNotify = "{0000fff1-0000-1000-8000-00805f9b34fb}";
        private string targetCharacteristicsWrite = "{0000fff2-0000-1000-8000-00805f9b34fb}";
        #region BLE状态
        /// <summary>
        /// Set when Connect starts a scan and kept through the connection. Connect refuses while it
        /// is set, and HandleConnectFail uses it to decide whether to report failure.
        /// </summary>
        private bool isConnectLocking = false;
        private bool isScanningDevices = false;
        /// <summary>
        /// Each scan flag is set when its scan starts and cleared by Update when polling reports
        /// FINISHED; the coroutine waits on them frame by frame.
        /// </summary>
        private bool isScanningServices = false;
        private bool isScanningCharacteristics = false;
        private bool isSubscribed = false;
        /// <summary>
        /// True only during the service and characteristic handshake, so Disconnect is refused
        /// while the coroutine is part-way through it.
        /// </summary>
        private bool isSubscribing = false;
        private string lastError = null;
        /// <summary>
        /// Id of the matched device. Every later BLE call uses it, the data handler filters on it,
        /// and ReinitAfterConnectFail resets it to null.
        /// </summary>
        [SerializeField]
        private string selectedDeviceId = null;
        /// <summary>
        /// Keyed by device id, this holds the last known name and connectability as strings,
        /// because a scan update can carry either field alone.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> deviceList = new Dictionary<string, Dictionary<string, string>>();
        private List<string> serviceList = new List<string>();
        private List<string> characteristicsList = new List<string>();
        #endregion

        //------------------------------Log------------------------------//
        private void Log(string text) { ValsaNiaLogger.Log(this, LogTag + text); }
        private void Warn(string text) { ValsaNiaLogger.Log(this, LogTag + text); }
        private void Error(string text) { ValsaNiaLogger.Log(this, LogTag + text); }

        private System.Action<bool> OnScanEnded;
        private System.Action OnConnected;
        private System.Action OnConnectionFailed;
        /// <summary>
        /// Static, so every instance shares it. Each RegisterTo adds a handler that passes data on
        /// only when the device id matches that instance's selectedDeviceId; OnDestroy removes it.
        /// </summary>
        private static System.Action<string, byte[]> OnCharacteristicChanged;
        /// <summary>
        /// Kept so OnDestroy can remove exactly the delegate this instance added to the static
        /// event.
        /// </summary>
        private System.Action<string, byte[]> _characteristicChangedHandler;

        public static BleWinHelper RegisterTo(ValsaNiaHelper _valsaNiaHelper, BluetoothWindows bluetoothWindows, string logTip = "first")
        {
            string goName = "BleWinHelper-" + logTip;
            var go = new GameObject(goName);
            go.transform.SetParent(_valsaNiaHelper.transform);
            var bleWinHelper = go.AddComponent<BleWinHelper>();
            bleWinHelper.valsaNiaHelper = _valsaNiaHelper;
            bleWinHelper.bluetoothAim = _valsaNiaHelper.bluetoothAim;
            bleWinHelper.LogTag = logTip + ": ";
            bluetoothWindows.Connect = bleWinHelper.Connect;
            bluetoothWindows.Disconnect = bleWinHelper.Disconnect;
            bluetoothWindows.Write = bleWinHelper.Write;
            bluetoothWindows.WriteByte = bleWinHelper.WriteByte;

            // Each lambda reads the BluetoothWindows event at invoke time, so handlers attached
            // there after registration are still called.
            bleWinHelper.OnScanEnded += (bool bSelectedDeviceId) =>
            {
                bluetoothWindows.OnScanEnded?.Invoke(bSelectedDeviceId);
            };
            bleWinHelper.OnConnected += () =>
            {
                bluetoothWindows.OnConnected?.Invoke();
            };
            bleWinHelper.OnConnectionFailed += () =>
            {
                bluetoothWindows.OnConnectionFailed?.Invoke();
            };
            // Narrows the shared static event down to the device this instance selected.
            bleWinHelper._characteristicChangedHandler = (string deviceID, byte[] bytes) =>
            {
                if (deviceID == bleWinHelper.selectedDeviceId)
                {
                    bluetoothWindows.OnCharacteristicChanged?.Invoke(deviceID, bytes);
                }
            };
            OnCharacteristicChanged += bleWinHelper._characteristicChangedHandler;

            return bleWinHelper;
        }

        public ValsaNiaHelper valsaNiaHelper;
        public BluetoothAim_SDK bluetoothAim;
        
        /// <summary>
        /// Time of the last successful subscribe and of the last received packet, in
        /// realtimeSinceStartup seconds; LateUpdate compares both with the interval.
        /// </summary>
        private float _connectedTime = 0;
        private float _receiveDataTime = 0;
        private float _heartBeatInterval = 0;
        /// <summary>
        /// A value of zero or less turns the heartbeat check off.
        /// </summary>
        public void SetHeartBeat(float interval)
        {
            _heartBeatInterval = interval;
        }

        private void Awake()
        {

        }

        private void OnDestroy()
        {
            // Without this, the static event would keep calling a destroyed instance's handler.
            OnCharacteristicChanged -= _characteristicChangedHandler;
            BleApi.Quit();
        }

        private void Update()
        {
            //扫描设备
            if (isScanningDevices)
            {
                //请求扫描发现的外设 
                BleApi.ScanStatus res;
                BleApi.DeviceUpdate device = new BleApi.DeviceUpdate();
                // Drained until a poll stops returning AVAILABLE, so every result queued since the
                // last frame is handled in this frame.
                do
                {
                    //每调用一次PollDevice，会从列表（检测到的外设或服务或特征的列表）返回一个设备，并将其从列表中移出
                    res = BleApi.PollDevice(ref device, false);
                    //更新设备列表
                    if (res == BleApi.ScanStatus.AVAILABLE)
                    {
                        // In a do-while, continue jumps to the loop condition, so once a device is
                        // chosen the rest of the queue is drained and ignored.
                        if (selectedDeviceId != null) continue;

                        if (!deviceList.ContainsKey(device.id))
                        {
                            // Defaults let the name comparison below run before any name update
                            // has arrived.
                            deviceList[device.id] = new Dictionary<string, string>() { { "name", "" }, { "isConnectable", "False" } };
                            if (valsaNiaHelper.GetIsConnectName())
                            {
                                Log($"发现设备{device.name},is fileters empty:{string.IsNullOrEmpty(valsaNiaHelper.GetFilters())},current filters:{valsaNiaHelper.GetFilters()}");
                            }
                            else
                            {
                                string DeviceAddress = NormalizeMac(ExtractMacFromDeviceId(device.id));
                                string connectMacStr = NormalizeMac(valsaNiaHelper.GetConnectMacStr());
                                Log($"发现设备 {DeviceAddress},is connectMacStr:{connectMacStr},DeviceAddress:{DeviceAddress}");
                            }
                        }
                        if (device.nameUpdated)
                            deviceList[device.id]["name"] = device.name;
                        if (device.isConnectableUpdated)
                            deviceList[device.id]["isConnectable"] = device.isConnectable.ToString();

                        if (valsaNiaHelper.GetIsConnectName())
                        {
                            // Empty filters fall back to the configured device name. Filters are
                            // separated by '|' and compared trimmed and case-insensitively with
                            // the stored name, so "DevA | DevB" matches a connectable device named
                            // "devb".
                            string filters = string.IsNullOrEmpty(valsaNiaHelper.GetFilters()) ? bluetoothAim.deviceConfig.deviceName : valsaNiaHelper.GetFilters();
                            var names = filters.Split('|');
                            foreach (var name in names)
                            {
                                var trimmedName = name.Trim();
                                if (string.Equals(trimmedName, deviceList[device.id]["name"].Trim(), StringComparison.OrdinalIgnoreCase)
                                    && device.isConnectable)
                                {
                                    selectedDeviceId = device.id;
                                    StopDeviceScan();
                                    Log($"匹配设备名：{trimmedName}");
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Both sides are reduced to upper-case hex digits and then
                            // substring-tested, so the configured string can hold several
                            // addresses. An id ending in "-1a:2b" becomes "1A2B".
                            string DeviceAddress = NormalizeMac(ExtractMacFromDeviceId(device.id));
                            string connectMacStr = NormalizeMac(valsaNiaHelper.GetConnectMacStr());
                            if (!string.IsNullOrEmpty(connectMacStr)
                                && connectMacStr.Contains(DeviceAddress)
                                && device.isConnectable)
                            {
                                selectedDeviceId = device.id;
                                StopDeviceScan();
                                Log($"匹配设备 MAC：{DeviceAddress}");
                            }
                        }
                    }
                    else if (res == BleApi.ScanStatus.FINISHED)
                    {
                        // The coroutine runs up to its first yield right here, starting the
                        // service scan; it fails the connection itself when no device was
                        // selected.
                        StartCoroutine(ScanServiceAndCharacteristicsToSubscribe());//扫描服务和特征
                        Log($" ScanStatus FINISHED ！");
                        OnScanEnded?.Invoke(selectedDeviceId != null);
                    }
                }
                while (res == BleApi.ScanStatus.AVAILABLE);
            }

            //扫描服务
            if (isScanningServices)
            {
                BleApi.ScanStatus res;
                BleApi.Service service;
                do
                {
                    res = BleApi.PollService(out service, false);
                    //更新服务列表
                    if (res == BleApi.ScanStatus.AVAILABLE)
                    {
                        serviceList.Add(service.uuid);
                    }
                    else if (res == BleApi.ScanStatus.FINISHED)
                    {
                        isScanningServices = false;
                    }
                }
                while (res == BleApi.ScanStatus.AVAILABLE);
            }

            //扫描特征
            if (isScanningCharacteristics)
            {
                BleApi.ScanStatus res;
                BleApi.Characteristic characteristic;
                do
                {
                    res = BleApi.PollCharacteristic(out characteristic, false);
                    //更新特征列表
                    if (res == BleApi.ScanStatus.AVAILABLE)
                    {
                        // Generic descriptions are replaced by the uuid, and any other description
                        // is stored as it is, so only entries kept as uuid strings can match the
                        // targets.
                        if (characteristic.userDescription == "no description available" ||
                            characteristic.userDescription == "SPP Write Channel" ||
                            characteristic.userDescription == "SPP Read Channel")
                            characteristicsList.Add(characteristic.uuid);
                        else
                            characteristicsList.Add(characteristic.userDescription);
                    }
                    else if (res == BleApi.ScanStatus.FINISHED)
                    {
                        isScanningCharacteristics = false;
                    }
                }
                while (res == BleApi.ScanStatus.AVAILABLE);
            }

            //更新数据
            if (isSubscribed)
            {
                // Copies only size bytes out of the fixed buffer, refreshes the heartbeat clock
                // and raises the static event; each instance's handler keeps only its own device's
                // data.
                while (BleApi.PollData(out BleApi.BLEData res, false))
                {
                    byte[] data = new byte[res.size];
                    Array.Copy(res.buf, data, res.size);
                    _receiveDataTime = Time.realtimeSinceStartup;
                    OnCharacteristicChanged?.Invoke(res.deviceId, data);
                }
            }

            //发生错误
            BleApi.ErrorMessage error;
            // Errors are logged only when the message text changes, so a repeated error appears
            // once.
            BleApi.GetError(out error);
            if (lastError != error.msg)
            {
                Error(error.msg);
                lastError = error.msg;
                // A send failure naming the selected device while subscribed counts as a lost
                // link. isSubscribed is true only while selectedDeviceId is set, so Contains never
                // receives null.
                if (isSubscribed &&
                    lastError.Contains("SendDataAsync") &&
                    lastError.Contains(selectedDeviceId))
                {
                    HandleConnectFail();
                }
            }
        }

        private void LateUpdate()
        {
            // Fails the link when both the connect time and the last packet are at least one
            // interval old. With an interval of 3 s, a connect at 10 s and last data at 11 s, it
            // fires at 14 s. The connect-time test keeps a receive time left from an earlier
            // session from firing right after subscribing.
            if (_heartBeatInterval > 0 &&
                 isSubscribed &&
                 (Time.realtimeSinceStartup - _connectedTime >= _heartBeatInterval) &&
                 (Time.realtimeSinceStartup - _receiveDataTime >= _heartBeatInterval))
            {
                HandleConnectFail();
            }
        }

        //------------------------------BluetoothWindows事件------------------------------//

        //连接
        private bool Connect()
        {
            // Returns false instead of restarting a connect that is already under way; otherwise
            // all state is cleared before the new scan.
            if (isConnectLocking || isScanningDevices)
            {
                Warn("Connect Invalid, because is in connect.");
                return false;
            }
            ReinitAfterConnectFail();
            BleApi.StartDeviceScan();
            isConnectLocking = true;
            isScanningDevices = true;
            Log($"Start Connect!");
            return true;
        }
        private void StopDeviceScan()
        {
            if (!isScanningDevices) return;
            BleApi.StopDeviceScan();
            isScanningDevices = false;
            Log($"Stop DeviceScan！");
        }

        //扫描当前设备的所有服务及特征，开启通知，连接成功
        private IEnumerator ScanServiceAndCharacteristicsToSubscribe()
        {
            // Set first, so Disconnect is refused while the coroutine waits on the scans.
            isSubscribing = true;
            if (selectedDeviceId == null)
            {
                HandleConnectFail();
                valsaNiaHelper.InvokeOnBluetoothError(BluetoothError.Unknown, "选择设备 DeviceId 不存在！");
                yield break;
            }
            Log($"SelectedDeviceId OK");

            //扫描服务
            BleApi.ScanServices(selectedDeviceId);
            // Cleared by Update's service polling on FINISHED or by a reset; the loop below waits
            // one frame at a time for that.
            isScanningServices = true;
            serviceList.Clear();
            while (isScanningServices) yield return null;

            bool findTargetService = false;
            foreach (var service in serviceList)
            {
                if (service == targetService)
                {
                    findTargetService = true;
                    Log($"FindTargetService OK");
                    break;
                }
            }
            // Each failure path disconnects and resets through HandleConnectFail, then also
            // reports a BluetoothError with a message.
            if (!findTargetService)
            {
                HandleConnectFail();
                valsaNiaHelper.InvokeOnBluetoothError(BluetoothError.Unknown, "目标设备服务 service 不存在！");
                yield break;
            }

            //扫描特征
            BleApi.ScanCharacteristics(selectedDeviceId, targetService);
            isScanningCharacteristics = true;
            characteristicsList.Clear();
            while (isScanningCharacteristics) yield return null;

            bool findTargetCharacteristicsNotify = false;
            bool findTargetCharacteristicsWrite = false;
            foreach (var characteristics in characteristicsList)
            {
                if (characteristics == targetCharacteristicsNotify)
                {
                    findTargetCharacteristicsNotify = true;
                    Log($"FindTargetCharacteristicsNotify OK");
                }
                else if (characteristics == targetCharacteristicsWrite) 
                {
                    findTargetCharacteristicsWrite = true;
                    Log($"FindTargetCharacteristicsWrite OK");
                }
            }
            // Both the notify and the write characteristic are required.
            if (!findTargetCharacteristicsNotify || !findTargetCharacteristicsWrite)
            {
                HandleConnectFail();
                valsaNiaHelper.InvokeOnBluetoothError(BluetoothError.Unknown, "目标设备特征值 Characteristics 不存在！");
                yield break;
            }

            //开启通知
            BleApi.SubscribeCharacteristic(selectedDeviceId, targetService, targetCharacteristicsNotify, false);
            isSubscribed = true;
            isSubscribing = false;
            Log($"SubscribeCharacteristicNotify OK");

            // Starts the heartbeat window from this moment.
            _connectedTime = Time.realtimeSinceStartup;
            OnConnected?.Invoke();
        }
        private void HandleConnectFail()
        {
            if (selectedDeviceId != null) BleApi.Disconnect(selectedDeviceId);
            // Captured before the reset clears it, so OnConnectionFailed fires only for a connect
            // in progress, and a second call after the reset stays silent.
            bool needInvokeConnectFail = isConnectLocking;
            ReinitAfterConnectFail();
            if (needInvokeConnectFail)
                OnConnectionFailed?.Invoke();
        }
        //重置数据
        private void ReinitAfterConnectFail()
        {
            // Returns every flag, the selection and all lists to the idle state; used before a new
            // connect, on failure and on disconnect.
            isConnectLocking = false;
            isScanningDevices = false;
            isScanningServices = false;
            isScanningCharacteristics = false;
            isSubscribed = false;
            isSubscribing = false;
            selectedDeviceId = null;
            deviceList.Clear();
            serviceList.Clear();
            characteristicsList.Clear();
        }

        //发送
        private bool Write(string text)
        {
            if (!isSubscribed) return false;
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            BleApi.BLEData data = new BleApi.BLEData();
            // The send buffer is fixed at 512 bytes, so text longer than that throws in the copy
            // loop; size records how many bytes are valid.
            data.buf = new byte[512];
            data.size = (short)bytes.Length;
            data.deviceId = selectedDeviceId;
            data.serviceUuid = targetService;
            data.characteristicUuid = targetCharacteristicsWrite;
            for (int i = 0; i < bytes.Length; i++)
                data.buf[i] = bytes[i];
            BleApi.SendData(in data, false);
            return true;
        }
        //发送
        private bool WriteByte(byte[] payload)
        {
            // Same framing as Write but for raw bytes, so payloads must fit in 512 bytes.
            if (!isSubscribed) return false;
            BleApi.BLEData data = new BleApi.BLEData();
            data.buf = new byte[512];
            data.size = (short)payload.Length;
            data.deviceId = selectedDeviceId;
            data.serviceUuid = targetService;
            data.characteristicUuid = targetCharacteristicsWrite;
            for (int i = 0; i < payload.Length; i++)
                data.buf[i] = payload[i];
            BleApi.SendData(in data, false);
            Log("Write(byte[])");
            return true;
        }
        //断开
        private bool Disconnect()
        {
            // Only a connect in progress or established can be disconnected, and not during the
            // subscribe handshake; unlike a failure, this raises no OnConnectionFailed.
            if (!isConnectLocking)
            {
                Warn("Disconnect Invalid, because not in connect.");
                return false;
            }

            if(isSubscribing)
            {
                Warn("Disconnect Invalid, because is subscribing.");
                return false;
            }
            
            //切断蓝牙连接
            if (isScanningDevices) StopDeviceScan();
            if (selectedDeviceId != null) BleApi.Disconnect(selectedDeviceId);
            ReinitAfterConnectFail();
            Log($"Disconnect OK");
            return true;
        }

        // 从 deviceId 中提取 MAC 地址（取最后一个连接符(-)后的内容）
        private string ExtractMacFromDeviceId(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId)) return null;
            // Keeps only the part after the last '-'. With no '-', or with a '-' at the very end,
            // the whole id is returned.
            int lastIndex = deviceId.LastIndexOf('-');
            if (lastIndex >= 0 && lastIndex < deviceId.Length - 1)
            {
                return deviceId.Substring(lastIndex + 1);
            }
            return deviceId;
        }

        // 只保留十六进制字符并转为大写
        internal static string NormalizeMac(string mac)
        {
            // Keeps hex digits only and upper-cases them, so "1a:2b" and "1A-2B" both give "1A2B";
            // the input must not be null.
            return string.Concat(mac.Where(c => Uri.IsHexDigit(c))).ToUpper();
        }

    }
}
