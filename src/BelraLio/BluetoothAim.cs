/*
 * Keeps one link to an aim device, over BLE through BluetoothHelper or, on Windows, through the
 * BluetoothWindows delegates, and reports status, errors and received bytes to valsaNiaHelper.
 * Connect checks Android permissions and starts a scan; OnScanEnded connects to the first matching
 * device; OnConnected picks the write characteristic, subscribes to the notify one and starts
 * InitWhenConnected. That coroutine sends a fixed command list, sets moduleInited and starts
 * battery polling, after which commands go through a queue drained from Update. Early
 * notifications are tried as a MAC, checked against the PlayerPrefs record, and used to fetch a
 * calibration record.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Android;
using ArduinoBluetoothAPI;

namespace BelraLio
{
    /// <summary>
    /// Lives across scene loads and needs valsaNiaHelper assigned, since every status change, error
    /// and data packet is pushed through it.
    /// </summary>
    public class BluetoothAim : MonoBehaviour
    {
        public ValsaNiaHelper valsaNiaHelper;

        public BluetoothDeviceConfig deviceConfig;

        private BluetoothHelper _bluetoothHelper;
        private BluetoothHelperService _bluetoothService;
        private BluetoothHelperCharacteristic _characteristicWrite;
        /// <summary>
        /// Counts notifications that arrived while macAddress is still null; only the first 500 are
        /// parsed as a MAC, and SetStatus(None) resets it.
        /// </summary>
        private int _receivedDataCount;

        public string macAddress;

        public BluetoothStatusEnum bluetoothStatus;

        /// <summary>
        /// realtimeSinceStartup of the latest write; LoopHandleCommands waits 0.2 s after it before
        /// sending the next queued command.
        /// </summary>
        private float _lastWriteDataTime;
        public BluetoothWindows BluetoothWindows;

        public bool moduleInited;

        private int _battery;

        private AimDeviceInfo aimDeviceInfo;

        /// <summary>
        /// Token of the newest InitWhenConnected run; older coroutines compare their own token with
        /// it and stop once a later connection has replaced it.
        /// </summary>
        private string _connectedHandlerID = "";

        /// <summary>
        /// Pending commands in FIFO order, drained one per Update by LoopHandleCommands and cleared
        /// whenever the link is not both connected and initialised.
        /// </summary>
        private List<string> _commands = new List<string>();

        /// <summary>
        /// Helpers whose scan has started but not yet ended; static, so a pending scan from any
        /// instance blocks Connect until OnScanEnded removes it.
        /// </summary>
        private static HashSet<object> _ScanLocker = new HashSet<object>();

        /// <summary>
        /// Static progress of the None-to-Connecting path: 0 idle, 1 checks or permission request
        /// under way, 2 scan started; any nonzero value makes Connect return early.
        /// </summary>
        private static int _NoneToConnectingStep = 0;

        /// <summary>
        /// Within this class every status change goes through here. A repeat of the current status
        /// is ignored, so listeners only see real transitions; entering None drops the helper,
        /// service, write characteristic, MAC, battery and init flag so the next Connect starts
        /// from scratch.
        /// </summary>
        private void SetStatus(BluetoothStatusEnum newStatus)
        {
            var oldStatus = bluetoothStatus;
            if (oldStatus == newStatus)
            {
                return;
            }

            bluetoothStatus = newStatus;
            ValsaNiaLogger.Log(this, $"oldStatus[{oldStatus}]=>newStatus[{newStatus}]");
            if (newStatus == BluetoothStatusEnum.None)
            {
                _bluetoothHelper = null;
                _bluetoothService = null;
                _characteristicWrite = null;
                _receivedDataCount = 0;
                macAddress = null;
                _battery = 0;
                moduleInited = false;
            }

            // Fired after the fields are updated, so a listener reacting to None already sees the
            // cleared state.
            valsaNiaHelper.InvokeOnBluetoothStatusChanged(oldStatus, newStatus);
        }

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            deviceConfig = BluetoothDeviceConfig.GetDefault();
        }

        private void Update()
        {
            LoopHandleCommands();
        }

        /// <summary>
        /// Starts a connection only from None. On Windows it hands over to the BluetoothWindows
        /// delegates; elsewhere it refuses while any scan is unfinished or another attempt is in
        /// progress, then scans and waits for OnScanEnded.
        /// </summary>
        public void Connect()
        {
            if (BluetoothWindows.IsWindows())
            {
                if (bluetoothStatus == BluetoothStatusEnum.None)
                {
                    BluetoothWindows.Connect.Invoke();
                    BluetoothWindows.OnConnected = OnConnected_windows;
                    BluetoothWindows.OnConnectionFailed = OnConnectionFailed_windows;
                    BluetoothWindows.OnCharacteristicChanged = OnCharacteristicChanged_windows;
                    SetStatus(BluetoothStatusEnum.Connecting);
                }

                return;
            }
            
            if (_ScanLocker.Count > 0) //有未完成的扫描
            {
                return;
            }

            if (bluetoothStatus != BluetoothStatusEnum.None)
            {
                return;
            }

            if (_NoneToConnectingStep > 0)
            {
                return;
            }

            // Set before the permission checks so a second call during an asynchronous permission
            // request returns at the check above; HandleConnectError and the grant callback set it
            // back to 0.
            _NoneToConnectingStep = 1;
            
            if (Application.platform == RuntimePlatform.Android)
            {
                if (!BluetoothHelperAndroid.IsBluetoothEnabled())
                {
                    HandleConnectError(BluetoothError.BluetoothNotEnabled, "蓝牙开关未打开");
                    return;
                }

                //先申请定位权限 再申请蓝牙权限
                if (BluetoothHelperAndroid.RequestBluetoothPermissions(
                        () =>
                        {
                            // Clears the guard so the re-entrant Connect passes it; on that pass
                            // the permissions are held, RequestBluetoothPermissions returns false
                            // and the scan starts.
                            _NoneToConnectingStep = 0;
                            Connect();
                        },
                        permission =>
                        {
                            // The denied permission's name picks the error: a location name gives
                            // LocationPermissionNotGranted, a Bluetooth name
                            // ScanPermissionNotGranted.
                            if (permission.Contains("LOCATION"))
                            {
                                HandleConnectError(BluetoothError.LocationPermissionNotGranted, "尚未授予定位权限");
                            }
                            else if (permission.Contains("BLUETOOTH"))
                            {
                                HandleConnectError(BluetoothError.ScanPermissionNotGranted, "尚未授予扫描附近设备权限");
                            }
                        }))
                {
                    // A permission request is pending; status stays None with the guard at 1, and
                    // the flow continues only from one of the callbacks above.
                    return;
                }
            }

            {
                try
                {
                    BluetoothHelper.BLE = true;
                    _bluetoothHelper = BluetoothHelper.GetNewInstance();
                    _bluetoothHelper.OnConnected += OnConnected;
                    _bluetoothHelper.OnConnectionFailed += OnConnectionFailed;
                    _bluetoothHelper.OnCharacteristicChanged += OnCharacteristicChanged;
                    _bluetoothHelper.OnScanEnded += OnScanEnded;
                    _bluetoothHelper.ScanNearbyDevices();
                    _NoneToConnectingStep = 2;
                }
                catch (Exception e)
                {
                    HandleConnectError(BluetoothError.Unknown, e.ToString());
                }
            }

            // Step 2 means the scan really started; after an exception HandleConnectError has
            // already reset the step to 0, so the helper is not locked and status stays None.
            if (_NoneToConnectingStep == 2)
            {
                _NoneToConnectingStep = 0;
                _ScanLocker.Add(_bluetoothHelper);
                SetStatus(BluetoothStatusEnum.Connecting);
            }
        }

        /// <summary>
        /// Every failed attempt passes through here, resetting the guard so a later Connect can
        /// retry.
        /// </summary>
        private void HandleConnectError(BluetoothError error, string message)
        {
            _NoneToConnectingStep = 0;
            valsaNiaHelper.InvokeOnBluetoothError(error, message);
        }

        /// <summary>
        /// Clears the in-memory device record first. On Windows the status drops to None only if
        /// the delegate reports success; elsewhere it drops unconditionally, even with no helper.
        /// </summary>
        public void Disconnect()
        {
            ResetAimDeviceInfoToNull();

            if (BluetoothWindows.IsWindows())
            {
                if (BluetoothWindows.Disconnect.Invoke())
                {
                    SetStatus(BluetoothStatusEnum.None);
                }

                return;
            }
            
            _bluetoothHelper?.Disconnect();
            SetStatus(BluetoothStatusEnum.None);
        }

        /// <summary>
        /// Events from any helper other than the current one are ignored. Status becomes Connected
        /// before the GATT walk, and the init coroutine starts even if no matching service or
        /// characteristic was found.
        /// </summary>
        private void OnConnected(BluetoothHelper helper)
        {
            if (helper != _bluetoothHelper) return;
            SetStatus(BluetoothStatusEnum.Connected);
            foreach (var service in helper.getGattServices())
            {
                // Names are lowercased before the prefix test, so the configured prefixes only
                // match when written in lowercase; a later matching write characteristic
                // overwrites an earlier one.
                if (service.getName().ToLower().StartsWith(deviceConfig.service))
                {
                    _bluetoothService = service;
                    foreach (var ch in service.getCharacteristics())
                    {
                        if (ch.getName().ToLower().StartsWith(deviceConfig.characteristicWrite))
                        {
                            _characteristicWrite = ch;
                        }
                        else if (ch.getName().ToLower().StartsWith(deviceConfig.characteristicNotify))
                        {
                            var ch1 = new BluetoothHelperCharacteristic(ch.getName());
                            ch1.setService(_bluetoothService.getName());
                            _bluetoothHelper.Subscribe(ch1);
                        }
                    }
                }
            }

            StartCoroutine(InitWhenConnected());
        }

        private void OnConnected_windows()
        {
            SetStatus(BluetoothStatusEnum.Connected);
            StartCoroutine(InitWhenConnected());
        }

        /// <summary>
        /// Only the current helper's failure returns to None; a failure reported by a stale helper
        /// changes nothing.
        /// </summary>
        private void OnConnectionFailed(BluetoothHelper helper)
        {
            if (helper != _bluetoothHelper) return;
            SetStatus(BluetoothStatusEnum.None);
        }

        private void OnConnectionFailed_windows()
        {
            SetStatus(BluetoothStatusEnum.None);
        }

        /// <summary>
        /// Data reaches aimHandler only while Connected. Until a MAC is accepted each packet is
        /// also tried as a MAC, but only the first 500; e.g. the 501st packet with macAddress still
        /// null is forwarded without parsing.
        /// </summary>
        private void OnCharacteristicChanged(BluetoothHelper helper, byte[] value, BluetoothHelperCharacteristic characteristic)
        {
            if (helper != _bluetoothHelper) return;
            if (bluetoothStatus != BluetoothStatusEnum.Connected) return;
            if (macAddress == null)
            {
                if (_receivedDataCount++ < 500) //容错
                {
                    ParseMacAddress(value);
                }
            }

            valsaNiaHelper.aimHandler.OnDataReceived(value);
        }
        
        /// <summary>
        /// Windows data carries no helper, so null is passed; _bluetoothHelper stays null on the
        /// Windows path, so the helper check in OnCharacteristicChanged passes.
        /// </summary>
        private void OnCharacteristicChanged_windows(string deviceId, byte[] value)
        {
            OnCharacteristicChanged(null, value, null);
        }

        /// <summary>
        /// The scan lock is released before the stale-helper check, so even an abandoned helper's
        /// scan stops blocking Connect.
        /// </summary>
        private void OnScanEnded(BluetoothHelper helper, LinkedList<BluetoothDevice> nearbyDevices)
        {
            _ScanLocker.Remove(helper);
            if (helper != _bluetoothHelper) return;

            foreach (var device in nearbyDevices)
            {
                ValsaNiaLogger.Log(this, "发现设备" + device.DeviceName);
                // deviceConfig.deviceName is searched with Contains, so a scanned name matches
                // when it is a non-empty substring of the configured value.
                if (!string.IsNullOrEmpty(device.DeviceName) && deviceConfig.deviceName.Contains(device.DeviceName))
                {
                    _bluetoothHelper.setDeviceName(device.DeviceName);
                    _bluetoothHelper.Connect();
                    ValsaNiaLogger.Log(this, "匹配设备" + device.DeviceName);
                    return;
                }
            }

            SetStatus(BluetoothStatusEnum.None);
            valsaNiaHelper.InvokeOnBluetoothError(BluetoothError.ScanNotFoundTargetDevice, "扫描结束后未发现目标设备");
        }

        /// <summary>
        /// Sends one command at once, bypassing the queue, and returns false if sending threw. On
        /// the BLE path a new characteristic is built from the stored write characteristic and
        /// service names; if either was never found the exception is logged and false returned.
        /// </summary>
        private bool WriteData(string data)
        {
            try
            {
                if (BluetoothWindows.IsWindows())
                {
                    _lastWriteDataTime = Time.realtimeSinceStartup;
                    return BluetoothWindows.Write.Invoke(data);
                }
                
                var ch1 = new BluetoothHelperCharacteristic(_characteristicWrite.getName());
                ch1.setService(_bluetoothService.getName());
                _bluetoothHelper.WriteCharacteristic(ch1, data);
                // Both paths record the write time, and the 0.2 s queue throttle is measured
                // from it.
                _lastWriteDataTime = Time.realtimeSinceStartup;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
        }

        /// <summary>
        /// Runs after each connect. After a settle delay of 0.3 s on Windows or 2.2 s elsewhere it
        /// writes four fixed commands 0.3 s apart, about 1.2 s more, then marks the module
        /// initialised and starts battery polling; it quits between steps if the link dropped or a
        /// newer run replaced its token.
        /// </summary>
        private IEnumerator InitWhenConnected()
        {
            var myConnectedHandlerID = Guid.NewGuid().ToString();
            _connectedHandlerID = myConnectedHandlerID;
            yield return new WaitForSecondsRealtime(BluetoothWindows.IsWindows() ? 0.3f : 2.2f);

            var cmds = new Queue<string>(new[] 
            {
                "M",
                "b",
                "b",
                "1",
            });
            
            
            while (cmds.Count > 0)
            {
                if (bluetoothStatus != BluetoothStatusEnum.Connected || myConnectedHandlerID != _connectedHandlerID)
                {
                    yield break;
                }
                var cmd = cmds.Dequeue();
                WriteData(cmd);
                yield return new WaitForSecondsRealtime(0.3f);
            }
            
            // Checked again after the last wait, so a link lost during it never gets moduleInited
            // set.
            if (bluetoothStatus != BluetoothStatusEnum.Connected || myConnectedHandlerID != _connectedHandlerID)
            {
                yield break;
            }
            
            StartCoroutine(LoopRequestBattery(myConnectedHandlerID));
            moduleInited = true;
            valsaNiaHelper.InvokeOnBluetoothModuleInited();
        }
        

        /// <summary>
        /// SetStatus(None) resets the backing field to 0; the setter only stores and logs.
        /// </summary>
        public int battery
        {
            get => _battery;
            set
            {
                _battery = value;
                ValsaNiaLogger.Log(this, "Battery缓存成功");
            }
        }

        /// <summary>
        /// 定期请求电量，以上报变化的电量
        /// </summary>
        private IEnumerator LoopRequestBattery(string myConnectedHandlerID)
        {
            // Runs while this connection's token is current; every 10 s it queues "b", which
            // AddCommandToQueue refuses before init or after a disconnect.
            while (bluetoothStatus == BluetoothStatusEnum.Connected && myConnectedHandlerID == _connectedHandlerID)
            {
                yield return new WaitForSecondsRealtime(10f);
                AddCommandToQueue("b");
            }
        }

        /// <summary>
        /// Called each frame. Outside a connected, initialised link the queue is emptied, so
        /// commands never carry over to the next connection; otherwise at most one command is sent
        /// per frame and only 0.2 s after the last write, e.g. a write at t=5.00 holds the queue
        /// until t=5.20.
        /// </summary>
        private void LoopHandleCommands()
        {
            if (bluetoothStatus != BluetoothStatusEnum.Connected || !moduleInited)
            {
                if (_commands.Count > 0)
                {
                    _commands.Clear();
                }

                return;
            }

            if (Time.realtimeSinceStartup - _lastWriteDataTime < 0.2f)
            {
                return;
            }

            if (_commands.Count == 0)
            {
                return;
            }

            var cmd = _commands[0];
            _commands.RemoveAt(0);
            WriteData(cmd);
        }

        /// <summary>
        /// Returns false when the link is not connected or not initialised. A command equal to the
        /// last queued one is merged: with ["b"], adding "b" returns true and leaves one entry,
        /// while with ["b","3"] a second "b" is appended.
        /// </summary>
        private bool AddCommandToQueue(string cmd)
        {
            if (bluetoothStatus != BluetoothStatusEnum.Connected)
            {
                return false;
            }

            if (!moduleInited)
            {
                return false;
            }

            if (_commands.Count > 0 && _commands[_commands.Count - 1].Equals(cmd))
            {
                // 同一消息无需反复发送
                return true;
            }
            
            _commands.Add(cmd);
            return true;
        }
        
        /// <summary>
        /// Writes "I" immediately instead of queueing, so it is not held behind pending commands;
        /// its write still restarts the 0.2 s spacing for the queue.
        /// </summary>
        public void ReplyInfraredShoot()
        {
            if (bluetoothStatus != BluetoothStatusEnum.Connected)
            {
                return;
            }

            if (!moduleInited)
            {
                return;
            }
            
            WriteData("I");
        }

        /// <summary>
        /// Each Request method queues a single fixed command and returns AddCommandToQueue's
        /// result, so false means the link was not ready.
        /// </summary>
        public bool RequestOpen9Axis()
        {
            return AddCommandToQueue("3");
        }
        
        public bool RequestClose9Axis()
        {
            return AddCommandToQueue("4");
        }
        
        public bool RequestOpenInfrared()
        {
            return AddCommandToQueue("w");
        }

        public bool RequestCloseInfrared()
        {
            return AddCommandToQueue("s");
        }

        /// <summary>
        /// Decodes the packet as ASCII and, if it has the braced MAC shape, checks it against
        /// aimDeviceInfo: with no record it is accepted, with a record lacking a MAC it is stored
        /// and saved, with a different saved MAC the link is dropped and
        /// MacAddressAndDeviceMismatch raised. Accepting sets macAddress, which stops further
        /// parsing, and requests the calibration record.
        /// </summary>
        private void ParseMacAddress(byte[] bytes)
        {
            var mac = System.Text.Encoding.ASCII.GetString(bytes);
            if (mac != null)
            {
                mac = mac.Trim();
            }

            if (CheckIsMacValid(mac))
            {
                bool hasDevInfo = aimDeviceInfo != null;
                if (hasDevInfo)
                {
                    bool hasInitMac = aimDeviceInfo.bInitMac;
                    if (!hasInitMac) //没有设置固定MAC，直接设置
                    {
                        ValsaNiaLogger.Log(this, "设置设备mac：" + mac);
                        SetAimDeviceMac(mac);
                    }
                    else if (aimDeviceInfo.mac != mac) //前面设置过固定MAC，但连接进来的MAC和保存的并不一致，所以需要断开
                    {
                        ValsaNiaLogger.LogError(this, "设备不一样，断开连接");
                        Disconnect();
                        valsaNiaHelper.InvokeOnBluetoothError(BluetoothError.MacAddressAndDeviceMismatch,
                            "验证设备MAC和记录的MAC不匹配！");
                        return;
                    }
                }

                macAddress = mac;
                ValsaNiaLogger.Log(this, "MacAddress解析成功");

                //取校准记录
                var macTemp = macAddress;
                // The reply may come later; it is applied only if macAddress still equals the MAC
                // it was requested for, so a reply after a disconnect (macAddress null) or for
                // another device is dropped.
                valsaNiaHelper.valsaNiaNetwork.GetCalibrateRecord(macTemp, record =>
                {
                    if (macAddress != macTemp)
                    {
                        return;
                    }

                    valsaNiaHelper.aimHandler.ResumeCalibrateRecord(record);
                });

                return;
            }

            ValsaNiaLogger.LogWarning(this, "MacAddress解析失败");
        }

        /// <summary>
        /// Accepts only the form "{AA:BB:CC:DD:EE:FF}": braces at both ends, length 19, six
        /// colon-separated parts of two uppercase hex digits; lowercase hex letters fail because
        /// they are not in the allowed set.
        /// </summary>
        private bool CheckIsMacValid(string mac)
        {
            if (mac == null)
            {
                return false;
            }

            if (!mac.StartsWith("{"))
            {
                return false;
            }

            if (!mac.EndsWith("}"))
            {
                return false;
            }

            if (!mac.Contains(":"))
            {
                return false;
            }

            var allChars = new char[]
            {
                '{', '}', ':', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F'
            };
            foreach (var c in mac.ToCharArray())
            {
                if (Array.IndexOf(allChars, c) == -1)
                {
                    return false;
                }
            }

            if (mac.Length != 19)
            {
                return false;
            }
            var subStrs = mac.Substring(1, mac.Length - 2).Split(':');
            if (subStrs.Length != 6)
            {
                return false;
            }

            foreach (var subStr in subStrs)
            {
                if (subStr.Length != 2)
                {
                    return false;
                }

                foreach (var c in subStr.ToCharArray())
                {
                    // The first three allowed characters are the braces and the colon, so an index
                    // below 3 rejects a brace inside a part.
                    if (Array.IndexOf(allChars, c) < 3)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        
        
        /**
         * 清除指定key的RecordDeviceInfo信息
         */
        public void onClearAimDeviceInfoByDeviceId(string _userTags ,int _deviceId)
        {
            // All PlayerPrefs keys here are keyPrefix + user tags + device id, e.g.
            // "aim-device-info-" + "abc" + 7 gives "aim-device-info-abc7". Only an existing entry
            // is deleted, and only then is the in-memory record cleared.
            var jsonStr = PlayerPrefs.GetString(keyPrefix+_userTags+_deviceId.ToString(), "");
            if (jsonStr != "")
            {
                PlayerPrefs.DeleteKey( keyPrefix+_userTags+_deviceId.ToString());//清除数据
                ResetAimDeviceInfoToNull();//设置内存为空
            }
        }
        
        /**
        * 通过指定key 获取对应的aimDeviceInfo
        */
        public AimDeviceInfo onGetAimDeviceInfos(string _userTags,int _deviceId)
        {
            // Reads the stored record without touching aimDeviceInfo; returns null when no entry
            // exists.
            var jsonStr = PlayerPrefs.GetString(keyPrefix+_userTags+_deviceId.ToString(), "");
            return jsonStr != "" ? JsonUtility.FromJson<AimDeviceInfo>(jsonStr) : null;
        }
        
        /// <summary>
        /// Loads into aimDeviceInfo; a missing entry leaves the current value unchanged, which
        /// callers set to null beforehand.
        /// </summary>
        private void OnGetAimDeviceInfo(string _userTags,int _deviceId)
        {
            var jsonStr =  PlayerPrefs.GetString(keyPrefix+_userTags+_deviceId.ToString(), "");
            if (jsonStr != "")
            {
                aimDeviceInfo = JsonUtility.FromJson<AimDeviceInfo>(jsonStr);
            }
        }
        
        
        /// <summary>
        /// Writes aimDeviceInfo as JSON under the key; an empty tag string aborts with an error
        /// log, so no entry is written under a tag-less key.
        /// </summary>
        private void OnSaveAimDeviceInfo(string _userTags,int _deviceId)
        {
            if (_userTags.Length == 0)
            {
                ValsaNiaLogger.LogError(this, "存储标识不存在!");
                return;
            }
            ValsaNiaLogger.Log(this,"OnSaveAimDeviceInfo ["+JsonUtility.ToJson(aimDeviceInfo)+"]");
            PlayerPrefs.SetString(keyPrefix+_userTags+_deviceId.ToString(), JsonUtility.ToJson(aimDeviceInfo));
        }
        
        /// <summary>
        /// userTags and deviceId stay empty and -1 until initAimDeviceInfo sets them, and with an
        /// empty tag every save is refused.
        /// </summary>
        private string keyPrefix = "aim-device-info-";
        private string userTags = "";
        private int deviceId = -1;
        /// <summary>
        /// Stores the tag and id used by later saves such as SetAimDeviceMac. With
        /// bRecreateDeviceInfo a fresh record replaces any stored one; otherwise the stored one is
        /// loaded, and a fresh one is created and saved only if none exists.
        /// </summary>
        public void initAimDeviceInfo(string _userTags,int _deviceId,bool bRecreateDeviceInfo)
        {
            userTags = _userTags;
            deviceId = _deviceId;
            if (bRecreateDeviceInfo)
            {
                onRecreateAimDeviceInfoById();
            }
            else
            {
                onCreateAimDeviceInfoById();
            }
        }

        /**
         *  创建AimDeviceInfo 根据构架传入的deviceId 创建
         */
        private void onCreateAimDeviceInfoById()
        {
            ResetAimDeviceInfoToNull();
            OnGetAimDeviceInfo(userTags,deviceId); //先去拿存储的信息

            if (aimDeviceInfo == null)
            {
                aimDeviceInfo = new AimDeviceInfo(deviceId);
                OnSaveAimDeviceInfo(userTags, deviceId);
            }
        }
        
        private void onRecreateAimDeviceInfoById()
        {
            ResetAimDeviceInfoToNull();
            aimDeviceInfo = new AimDeviceInfo(deviceId);
            OnSaveAimDeviceInfo(userTags,deviceId);
        }
    
        /// <summary>
        /// Passes the MAC to the record and saves it under the current tag and id; reached only
        /// when aimDeviceInfo is non-null.
        /// </summary>
        private void SetAimDeviceMac(string _mac)
        {
            aimDeviceInfo.setInitMac(_mac);
            OnSaveAimDeviceInfo(userTags,deviceId);
        }
        
        /// <summary>
        /// 设置aimDeviceInfo 为null
        /// </summary>
        public void ResetAimDeviceInfoToNull()
        {
            // Also called by Disconnect, so after a disconnect the MAC checks in ParseMacAddress
            // are skipped until initAimDeviceInfo loads a record again.
            aimDeviceInfo = null;
        }
        
    }
}
