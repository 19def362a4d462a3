/*
 * Connects Unity to a BLE aiming device and keeps one connection's state. Connect either hands off
 * to BluetoothWindows or scans with a fresh BluetoothHelper, and OnScanEnded picks a device by
 * name list or MAC. On connect, the write and notify characteristics are found and an init
 * coroutine sends a fixed command sequence before setting moduleInited. Notifications are routed
 * by sensorAxisType: nine-axis packets go to aimHandler, and six-axis packets yield battery JSON
 * or fused rotations. After init, queued commands are drained one per Update, and a PlayerPrefs
 * record binds each user/device id to the first MAC it sees.
 */
using ArduinoBluetoothAPI;
using Newtonsoft.Json.Linq;
using static o06DOF;
using BelraLio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BelraLio
{
    /// <summary>
    /// Holds at most one connection at a time; valsaNiaHelper must be assigned before any status
    /// change, because SetStatus calls it unconditionally.
    /// </summary>
    public class BluetoothAim_SDK : MonoBehaviour
    {
        #region 外部标识属性与方法

        public ValsaNiaHelper valsaNiaHelper;
        /// <summary>
        /// 过滤只有包含该名字的bluetooth设备才被纳入连接列表
        /// </summary>
        /// <value>The filters.</value>
        public string filters { get; set; } = "";
        /// <summary>
        /// 通过设备名连接
        /// </summary>
        public bool isConnectName { get; set; } = true;
        /// <summary>
        /// Used only when isConnectName is false; OnScanEnded reduces both this and each scanned
        /// address to uppercase hex digits and connects when this string contains the device's
        /// digits.
        /// </summary>
        public string connectMacStr { get; set; } = "";

        /// <summary>
        /// Read by Connect and OnConnected to choose the notification handler, the init command set
        /// and whether sixAxisFusion is created.
        /// </summary>
        public SensorAxisType sensorAxisType { get; set; } = SensorAxisType.NineAxisSensor;

        public BluetoothDeviceConfig deviceConfig;

        private BluetoothHelper _bluetoothHelper;
        private BluetoothHelperService _bluetoothService;
        /// <summary>
        /// Set in OnConnected; the non-Windows write path dereferences it together with
        /// _bluetoothService, so writes before a connection throw inside the try and return false.
        /// </summary>
        private BluetoothHelperCharacteristic _characteristicWrite;
        public BluetoothStatusEnum bluetoothStatus;
        private BluetoothWindows _bluetoothWindows;
        private SixAxisFusion sixAxisFusion;
        /// <summary>
        /// Stamped by the write methods and compared in LoopHandleCommands to keep queued commands
        /// at least 0.2 s apart.
        /// </summary>
        private float _lastWriteDataTime;
        /// <summary>
        /// Becomes true only at the end of an init coroutine; it gates AddCommandToQueue, the Reply
        /// methods and LoopHandleCommands, and SetStatus(None) clears it.
        /// </summary>
        public bool moduleInited;

        /// <summary>
        /// Does nothing when the status is unchanged, so listeners only see real transitions.
        /// </summary>
        private void SetStatus(BluetoothStatusEnum newStatus)
        {
            var oldStatus = bluetoothStatus;

            if (oldStatus == newStatus)
            {
                return;
            }

            bluetoothStatus = newStatus;
            ValsaNiaLogger.Log(this, string.Format(" oldStatus:[{0}]=> newStatus:[{1}]", oldStatus, newStatus));
            // Returning to None drops the helper, the characteristics and all parsed device data,
            // so the next connection starts parsing MAC, version and battery afresh.
            if (newStatus == BluetoothStatusEnum.None)
            {
                _bluetoothHelper = null;
                _bluetoothService = null;
                _characteristicWrite = null;
                _receivedDataCount = 0;
                macAddress = null;
                deviceVersion = null;
                _battery = 0;
                moduleInited = false;
            }
            // Raised after the reset above, so listeners reacting to None already see the cleared
            // fields.
            valsaNiaHelper.InvokeOnBluetoothStatusChanged(oldStatus, newStatus);
        }

        private void Awake()
        {
            // Keeps the connection alive across scene loads.
            DontDestroyOnLoad(gameObject);
            deviceConfig = BluetoothDeviceConfig.GetDefault();
        }

        private void Update()
        {
            LoopHandleCommands();
        }

        /// <summary>
        /// On Windows this must run before Connect, Disconnect or any write, because those use
        /// _bluetoothWindows without creating it; elsewhere it returns null and sets nothing.
        /// </summary>
        public BluetoothWindows CreateWindowBLE()
        {
            if (BluetoothWindows.IsWindows())
            {
                _bluetoothWindows = new BluetoothWindows();
                _bluetoothWindows.OnScanEnded = OnScanEnded_windows;
                _bluetoothWindows.OnConnected = OnConnected_windows;
                _bluetoothWindows.OnConnectionFailed = OnConnectionFailed_windows;
                _bluetoothWindows.OnCharacteristicChanged = OnCharacteristicChanged_windows;
                return _bluetoothWindows;
            }
            else
            {
                return null;
            }
        }
        public void Connect()
        {
            // The Windows path skips the scan lock and the step guard and only acts from None;
            // _bluetoothHelper stays null here.
            if (BluetoothWindows.IsWindows())
            {
                if (bluetoothStatus == BluetoothStatusEnum.None)
                {
                    _bluetoothWindows.Connect();
                    SetStatus(BluetoothStatusEnum.Connecting);
                    if (sensorAxisType == SensorAxisType.SixAxisSensor)
                    {
                        // Created once with zero offsets and unit scales, then reused by later
                        // connections; ResetSixAxisFusion resets its rotation.
                        if (sixAxisFusion == null)
                        {
                            var accOffset = Vector3.zero;
                            var gyrOffset = Vector3.zero;
                            var gyrScale = 1.0f;
                            var accScale = 1.0f;
                            sixAxisFusion = new SixAxisFusion(accOffset, gyrOffset, gyrScale, accScale);
                        }
                    }
                }
                return;
            }


            // _ScanLocker and _NoneToConnectingStep are static, so these guards apply across every
            // instance of this component.
            if (_ScanLocker.Count > 0) //已经在扫描
            {
                return;
            }

            if (bluetoothStatus != BluetoothStatusEnum.None) //已经连接或正在连接
            {
                return;
            }

            if (_NoneToConnectingStep > 0)
            {
                return;
            }
            // Step 1 stays set while an Android permission dialog is open, so repeated Connect
            // calls return at the check above until a callback or HandleConnectError resets it.
            _NoneToConnectingStep = 1;//可能需要异步请求权限，防止重入
            if (Application.platform == RuntimePlatform.Android)
            {
                if (!BluetoothHelperAndroid_SDK.IsBluetoothEnabled())
                {
                    HandleConnectError(BluetoothError.BluetoothNotEnabled, "蓝牙开关未打开");
                    return;
                }
                // A true result means an asynchronous request started: this call returns, and on
                // full grant the callback clears the step and re-enters Connect, which then finds
                // the permissions granted and continues past here.
                if (BluetoothHelperAndroid_SDK.RequestBluetoothPermissions(() =>
                {
                    _NoneToConnectingStep = 0;
                    Connect();
                }, (string permission) =>
                {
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
                    return;
                }
            }

            try
            {
                BluetoothHelper.BLE = true;
                // A fresh helper per attempt; the event handlers compare the sender with
                // _bluetoothHelper so that events from earlier instances are ignored.
                _bluetoothHelper = BluetoothHelper.GetNewInstance();
                _bluetoothHelper.OnConnected += OnConnected;
                _bluetoothHelper.OnConnectionFailed += OnConnectionFailed;
                ValsaNiaLogger.Log(this, "创建蓝牙的SensorAxisType类型：" + sensorAxisType.ToString());
                if (sensorAxisType == SensorAxisType.SixAxisSensor) //表示6轴传感器
                {
                    _bluetoothHelper.OnCharacteristicChanged += OnCharacteristicChanged6Axis;
                    if (sixAxisFusion == null)
                    {
                        var accOffset = Vector3.zero;
                        var gyrOffset = Vector3.zero;
                        var gyrScale = 1.0f;
                        var accScale = 1.0f;
                        sixAxisFusion = new SixAxisFusion(accOffset, gyrOffset, gyrScale, accScale);
                    }
                }
                else //9轴传感器
                {
                    _bluetoothHelper.OnCharacteristicChanged += OnCharacteristicChanged;
                }
                _bluetoothHelper.OnScanEnded += OnScanEnded;

                // The result arrives later in OnScanEnded, which removes the helper from
                // _ScanLocker.
                _bluetoothHelper.ScanNearbyDevices();

                // Reached only when no exception was thrown; the catch goes through
                // HandleConnectError, which sets the step to 0, so the block below is skipped and
                // the status stays None.
                _NoneToConnectingStep = 2;//连接步骤完成
            }
            catch (Exception ex)
            {
                HandleConnectError(BluetoothError.Unknown, ex.ToString());
            }

            if (_NoneToConnectingStep == 2)
            {
                _NoneToConnectingStep = 0;
                _ScanLocker.Add(_bluetoothHelper);
                SetStatus(BluetoothStatusEnum.Connecting);
            }
        }

        /// <summary>
        /// Clears the re-entry step so that a later Connect can try again.
        /// </summary>
        private void HandleConnectError(BluetoothError error, string message)
        {
            _NoneToConnectingStep = 0;
            valsaNiaHelper.InvokeOnBluetoothError(error, message);
        }

        public void Disconnect()
        {
            // The cached device record is dropped on every disconnect, so initAimDeviceInfo has to
            // run again for the next connection's MAC check.
            ResetAimDeviceInfoToNull();
            if (BluetoothWindows.IsWindows())
            {
                // On Windows the status moves to None only when BluetoothWindows reports a
                // successful disconnect.
                if (_bluetoothWindows.Disconnect())
                    SetStatus(BluetoothStatusEnum.None);
            }
            else
            {
                if (_bluetoothHelper != null)
                    _bluetoothHelper.Disconnect();
                SetStatus(BluetoothStatusEnum.None);
            }
        }

        #endregion


        #region 蓝牙事件回调



        /// <summary>
        /// Marks the link Connected before the coroutine starts, because each coroutine step aborts
        /// unless the status is Connected.
        /// </summary>
        private void OnConnected(BluetoothHelper helper)
        {
            if (helper != _bluetoothHelper)
            {
                return;
            }

            SetStatus(BluetoothStatusEnum.Connected);

            foreach (var service in helper.getGattServices())
            {
                // Names are lowercased before a prefix match against deviceConfig, whose ids are
                // lowercase; with several matching services, the last one found wins.
                if (service.getName().ToLower().StartsWith(deviceConfig.service))
                {
                    _bluetoothService = service;
                    foreach (var characteristic in service.getCharacteristics())
                    {
                        if (characteristic.getName().ToLower().StartsWith(deviceConfig.characteristicWrite))
                        {
                            _characteristicWrite = characteristic;
                        }
                        else if (characteristic.getName().ToLower().StartsWith(deviceConfig.characteristicNotify))
                        {
                            // Subscribes through a new characteristic object carrying only the
                            // name and the service name, rather than the one returned by
                            // getCharacteristics.
                            var notifyCharacteristic = new BluetoothHelperCharacteristic(characteristic.getName());
                            notifyCharacteristic.setService(_bluetoothService.getName());
                            _bluetoothHelper.Subscribe(notifyCharacteristic);
                        }
                    }
                }
            }
            if (sensorAxisType == SensorAxisType.SixAxisSensor)
            {
                StartCoroutine(InitWhenConnected6Axis());
            }
            else
            {
                StartCoroutine(InitWhenConnected());
            }

        }

        private void OnConnected_windows()
        {
            SetStatus(BluetoothStatusEnum.Connected);
            if (sensorAxisType == SensorAxisType.SixAxisSensor)
            {
                StartCoroutine(InitWhenConnected6Axis());
            }
            else
            {
                StartCoroutine(InitWhenConnected());
            }
        }

        /// <summary>
        /// A failure on the current helper only returns to None, which clears the connection state;
        /// no error event is raised here.
        /// </summary>
        private void OnConnectionFailed(BluetoothHelper helper)
        {
            if (helper != _bluetoothHelper)
            {
                return;
            }
            SetStatus(BluetoothStatusEnum.None);
        }

        private void OnConnectionFailed_windows()
        {
            SetStatus(BluetoothStatusEnum.None);
        }

        /// <summary>
        /// Counts packets since the last reset to None and limits MAC and version parsing to the
        /// first 500.
        /// </summary>
        private int _receivedDataCount = 0;
        public string macAddress = null;
        public string deviceVersion = null;

        /// <summary>
        /// Nine-axis notification handler; the null checks pass on Windows because both the sender
        /// and _bluetoothHelper are null there.
        /// </summary>
        private void OnCharacteristicChanged(BluetoothHelper helper, byte[] value, BluetoothHelperCharacteristic characteristic)
        {
            if (helper != _bluetoothHelper)
            {
                return;
            }
            if (bluetoothStatus != BluetoothStatusEnum.Connected)
            {
                return;
            }

            // Post-increment, so packets 0 through 499 are inspected; from the 501st packet on,
            // only forwarding happens even if MAC or version were never found.
            if (_receivedDataCount++ < 500)
            {
                //前面500个数据中解析Mac
                if (macAddress == null)
                    ParseMacAddress(value);

                if (deviceVersion == null)
                    ParseDeviceVersion(value);
            }

            // Every packet received while Connected is forwarded, including those also parsed
            // above.
            valsaNiaHelper.aimHandler.OnDataReceived(value);
        }

        private void OnCharacteristicChanged6Axis(BluetoothHelper helper, byte[] value, BluetoothHelperCharacteristic characteristic)
        {
            if (helper != _bluetoothHelper)
            {
                return;
            }
            if (bluetoothStatus != BluetoothStatusEnum.Connected)
            {
                return;
            }

            var originBytes = value;
            // Short-circuit: the counter only advances while the MAC is still unknown, so parsing
            // stops either after success or after 500 packets.
            if (macAddress == null && _receivedDataCount++ < 500)
            {//前面500个数据中解析Mac
                ParseMacAddress(value);
            }

            //解析电量
            if (originBytes.Length == 20)
            { //20个长度的有效数据
                // A battery report is a 20-byte packet whose last byte is 10 and whose bytes 2 to
                // 4 spell Bat; the whole buffer is parsed as JSON and its Bat field is read as an
                // int.
                if (originBytes[19] == 10)
                { //符合约定的数据

                    if (originBytes[2] == 66) //'B'
                        if (originBytes[3] == 97)//'a'
                            if (originBytes[4] == 116)//'t'
                            {
                                var str = System.Text.Encoding.ASCII.GetString(originBytes);
                                var jsonObject = JObject.Parse(str);
                                var batteryVal = (int)jsonObject["Bat"];
                                ValsaNiaLogger.Log(this, "Bat Value: " + batteryVal.ToString());
                                battery = batteryVal;
                            }
                }
            }

            if (originBytes.Length == 20)
            { //20个长度的有效数据
                // Packets of 20 bytes framed by 123 at the start and 125 at the end are decoded to
                // sensor values and fused into a heading, whose Euler angles are published.
                if (originBytes[0] == 123 && originBytes[19] == 125)
                { //6轴传感器
                    var sixData = sixAxisFusion.getSixAxisByBytes(originBytes);
                    var newHeadingRotation = sixAxisFusion.tranUpdateData(sixData);
                    valsaNiaHelper.InvokeOnSixAxisRotationUpdate(newHeadingRotation.eulerAngles);
                }
            }

        }

        /// <summary>
        /// Does nothing if no six-axis connection has created the fusion yet.
        /// </summary>
        public void ResetSixAxisFusion()
        {
            if (sixAxisFusion != null)
            {
                sixAxisFusion.ResetToInitialRotation();
            }
        }

        /// <summary>
        /// Windows notifications are sent to the same handlers with null sender and characteristic,
        /// relying on _bluetoothHelper also being null on that path.
        /// </summary>
        private void OnCharacteristicChanged_windows(string deviceId, byte[] value)
        {
            if (sensorAxisType == SensorAxisType.SixAxisSensor)
            {
                OnCharacteristicChanged6Axis(null, value, null);
            }
            else
            {
                OnCharacteristicChanged(null, value, null);
            }
        }

        private void OnScanEnded(BluetoothHelper helper, LinkedList<BluetoothDevice> nearbyDevices)
        {
            // Removed before the stale-helper check, so an outdated scan still releases the lock
            // that blocks Connect.
            _ScanLocker.Remove(helper);

            if (helper != _bluetoothHelper)
            {
                return;
            }

            foreach (var device in nearbyDevices)
            {
                if (isConnectName)
                {
                    // An empty filters string falls back to the configured default name list.
                    var f = string.IsNullOrEmpty(filters) ? deviceConfig.deviceName : filters;
                    ValsaNiaLogger.Log(this, $"发现设备{device.DeviceName},is fileters empty:{string.IsNullOrEmpty(filters)},current filters:{f}");
                    // Example: "Pistol | Pistol M9" splits into "Pistol " and " Pistol M9"; both
                    // sides are trimmed and compared ignoring case, so a device named "pistol m9"
                    // matches the second.
                    var list = f.Split('|');
                    foreach (var item in list)
                    {
                        var p = item.Trim();
                        if (string.Equals(p, device.DeviceName?.Trim(), StringComparison.OrdinalIgnoreCase))
                        {

                            _bluetoothHelper.setDeviceName(device.DeviceName);
                            _bluetoothHelper.Connect();
                            ValsaNiaLogger.Log(this, "Name匹配设备 " + device.DeviceName);
                            // The first matching device is connected and the scan result is
                            // abandoned; OnConnected or OnConnectionFailed reports the outcome.
                            return;
                        }
                    }
                }
                else
                {
                    ValsaNiaLogger.Log(this, "发现设备 " + device.DeviceAddress + ",is connectMacStr:" + connectMacStr + ",DeviceAddress:" + device.DeviceAddress);
                    // Example: "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF", so separators and case
                    // in either string do not affect the Contains match.
                    var deviceMac = NormalizeMac(device.DeviceAddress); //设备的Mac
                    var connectMac = NormalizeMac(connectMacStr); //瞄准器的Mac
                    if (connectMac.Contains(deviceMac))
                    {
                        _bluetoothHelper.setDeviceName(device.DeviceName);
                        _bluetoothHelper.setDeviceAddress(device.DeviceAddress);
                        _bluetoothHelper.Connect();
                        ValsaNiaLogger.Log(this, "Mac匹配设备" + device.DeviceAddress);
                        return;
                    }
                }

            }
            // Reached when no device matched, including an empty result, and ends the attempt with
            // ScanNotFoundTargetDevice.
            SetStatus(BluetoothStatusEnum.None);
            valsaNiaHelper.InvokeOnBluetoothError(BluetoothError.ScanNotFoundTargetDevice, "扫描结束后未发现目标设备");
        }

        private void OnScanEnded_windows(bool bSelectedDeviceId)
        {
            ValsaNiaLogger.Log(this, "ScanEnded bSelectedDeviceId：" + bSelectedDeviceId);
            // On Windows, a true flag means a device was selected and the connect callbacks
            // follow; only false is handled here.
            if (!bSelectedDeviceId)
            {
                SetStatus(BluetoothStatusEnum.None);
                valsaNiaHelper.InvokeOnBluetoothError(BluetoothError.ScanNotFoundTargetDevice, "扫描结束后未发现目标设备");
            }
        }

        /// <summary>
        /// Returns false instead of throwing on any write exception, which is logged; init and
        /// queue callers ignore the result.
        /// </summary>
        private bool WriteData(string data)
        {
            try
            {
                if (BluetoothWindows.IsWindows())
                {
                    _lastWriteDataTime = Time.realtimeSinceStartup;
                    return _bluetoothWindows.Write(data);
                }
                var bluetoothHelperCharacteristic = new BluetoothHelperCharacteristic(_characteristicWrite.getName());
                bluetoothHelperCharacteristic.setService(_bluetoothService.getName());

                _bluetoothHelper.WriteCharacteristic(bluetoothHelperCharacteristic, data);
                _lastWriteDataTime = Time.realtimeSinceStartup;
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
                return false;
            }
        }
        private bool WriteByteData(byte[] data)
        {
            try
            {
                if (BluetoothWindows.IsWindows())
                {
                    return _bluetoothWindows.WriteByte(data);
                }
                var bluetoothHelperCharacteristic = new BluetoothHelperCharacteristic(_characteristicWrite.getName());
                bluetoothHelperCharacteristic.setService(_bluetoothService.getName());

                _bluetoothHelper.WriteCharacteristic(bluetoothHelperCharacteristic, data);
                _lastWriteDataTime = Time.realtimeSinceStartup;
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Token for the newest init coroutine; starting another replaces it, so the older
        /// coroutine and its battery loop stop at their next check.
        /// </summary>
        private string _connectedHandlerID = "";

        private IEnumerator InitWhenConnected()
        {
            var myConnectedHandlerID = Guid.NewGuid().ToString();
            _connectedHandlerID = myConnectedHandlerID;

            // Gives the link time to settle before commands: 0.3 s on Windows, 2.2 s elsewhere.
            yield return new WaitForSecondsRealtime(BluetoothWindows.IsWindows() ? 0.3f : 2.2f);

            // Sent with WriteData rather than the queue, because AddCommandToQueue refuses
            // commands until moduleInited is set below.
            var cmds = new Queue<string>(new string[] { "M", "V", "I", "b", "b", "1" });
            while (cmds.Count > 0)
            {
                // Checked before every command, so a disconnect or a newer connection stops the
                // sequence midway and moduleInited stays false.
                if (bluetoothStatus != BluetoothStatusEnum.Connected || myConnectedHandlerID != _connectedHandlerID)
                {
                    yield break;
                }
                var cmd = cmds.Dequeue();
                WriteData(cmd);
                yield return new WaitForSecondsRealtime(0.3f);//防止连续两条指令的返回被合并成了一条。切换蓝牙指令比较费时
            }
            if (bluetoothStatus != BluetoothStatusEnum.Connected || myConnectedHandlerID != _connectedHandlerID)
            {
                yield break;
            }

            // Started before moduleInited is set; its first request comes 10 s later, by which
            // time the queue accepts commands.
            StartCoroutine(LoopRequestBattery(myConnectedHandlerID));

            moduleInited = true;
            valsaNiaHelper.InvokeOnBluetoothModuleInited();
        }
        /// <summary>
        /// Same flow as InitWhenConnected, with the six-axis command list and battery loop.
        /// </summary>
        private IEnumerator InitWhenConnected6Axis()
        {
            var myConnectedHandlerID = Guid.NewGuid().ToString();
            _connectedHandlerID = myConnectedHandlerID;

            yield return new WaitForSecondsRealtime(BluetoothWindows.IsWindows() ? 0.3f : 2.2f);
            Queue<string> cmds;
            cmds = new Queue<string>(new string[] { "M", "B", "B" });
            while (cmds.Count > 0)
            {
                if (bluetoothStatus != BluetoothStatusEnum.Connected || myConnectedHandlerID != _connectedHandlerID)
                {
                    yield break;
                }
                var cmd = cmds.Dequeue();
                WriteData(cmd);
                yield return new WaitForSecondsRealtime(0.3f);//防止连续两条指令的返回被合并成了一条。切换蓝牙指令比较费时
            }
            if (bluetoothStatus != BluetoothStatusEnum.Connected || myConnectedHandlerID != _connectedHandlerID)
            {
                yield break;
            }

            StartCoroutine(LoopRequestBattery6Axis(myConnectedHandlerID));

            moduleInited = true;
            valsaNiaHelper.InvokeOnBluetoothModuleInited();
        }

        /// <summary>
        /// Set by the six-axis battery parser; SetStatus(None) zeroes the backing field.
        /// </summary>
        public int battery
        {
            get
            {
                return _battery;
            }
            set
            {
                _battery = value;
            }
        }
        private int _battery = 0;

        /// <summary>
        /// The first request comes 10 s after init. The condition is rechecked only after each
        /// wait, so a request issued after a disconnect is refused by AddCommandToQueue.
        /// </summary>
        private IEnumerator LoopRequestBattery(string myConnectedHandlerID)
        {
            while (bluetoothStatus == BluetoothStatusEnum.Connected && myConnectedHandlerID == _connectedHandlerID)
            {
                yield return new WaitForSecondsRealtime(10f);
                AddCommandToQueue("b");
            }
        }
        private IEnumerator LoopRequestBattery6Axis(string myConnectedHandlerID)
        {
            while (bluetoothStatus == BluetoothStatusEnum.Connected && myConnectedHandlerID == _connectedHandlerID)
            {
                yield return new WaitForSecondsRealtime(10f);
                AddCommandToQueue("B");
            }
        }

        private List<string> _commands = new List<string>();
        /// <summary>
        /// Runs every frame and sends at most one queued command per call, in FIFO order.
        /// </summary>
        private void LoopHandleCommands()
        {
            if (bluetoothStatus != BluetoothStatusEnum.Connected || !moduleInited)
            {
                // While not ready, pending commands are discarded, so nothing queued for one
                // connection is sent on the next.
                if (_commands.Count > 0)
                {
                    _commands.Clear();
                }
                return;
            }

            if (Time.realtimeSinceStartup - _lastWriteDataTime < .2f)
            {
                return;
            }

            if (_commands.Count == 0)
            {
                return;
            }

            var command = _commands[0];
            _commands.RemoveAt(0);
            WriteData(command);
        }
        /// <summary>
        /// Returns false only when not connected and inited; a command equal to the last queued one
        /// is treated as accepted without adding it.
        /// </summary>
        private bool AddCommandToQueue(string cmd)
        {
            if (bluetoothStatus != BluetoothStatusEnum.Connected || !moduleInited)
            {
                return false;
            }
            // Example: with ["b"] queued, adding "b" leaves it unchanged, but with ["b", "3"]
            // queued, "b" is appended.
            if (_commands.Count > 0 && _commands[_commands.Count - 1].Equals(cmd))
            {
                return true;
            }
            _commands.Add(cmd);
            return true;
        }

        #endregion


        #region 瞄准器指令


        /// <summary>
        /// Writes directly, bypassing the queue and its 0.2 s spacing.
        /// </summary>
        public void ReplyInfraredShoot()
        {
            if (bluetoothStatus != BluetoothStatusEnum.Connected || !moduleInited)
            {
                return;
            }
            WriteData("I");
        }

        public void ReplyByte(byte[] value)
        {
            if (bluetoothStatus != BluetoothStatusEnum.Connected || !moduleInited)
            {
                return;
            }
            WriteByteData(value);
        }

        /// <summary>
        /// The request methods only queue a command; false means the module is not connected or not
        /// yet inited.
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
        /// The packet text counts as a MAC only in the brace-wrapped form accepted by
        /// CheckIsMacValid, after trimming.
        /// </summary>
        private void ParseMacAddress(byte[] bytes)
        {
            var macTemp = System.Text.Encoding.ASCII.GetString(bytes);
            macTemp = macTemp?.Trim();
            if (CheckIsMacValid(macTemp))
            {
                // Without a loaded device record, no binding is checked or saved and the MAC is
                // accepted directly.
                if (aimDeviceInfo != null)
                {
                    if (!aimDeviceInfo.bInitMac)
                    {
                        ValsaNiaLogger.Log(this, "设置设备mac：" + macTemp);
                        SetAimDeviceMac(macTemp);
                    }
                    else if (aimDeviceInfo.mac != macTemp)
                    {
                        ValsaNiaLogger.LogError(this, "设备不一样，断开连接");
                        // Disconnect moves the status to None, which clears macAddress, so parsing
                        // starts over on the next connection.
                        Disconnect();
                        valsaNiaHelper.InvokeOnBluetoothError(BluetoothError.MacAddressAndDeviceMismatch, "验证设备MAC和记录的MAC不匹配！");
                        return;
                    }
                }
                //匹配
                this.macAddress = macTemp;
                ValsaNiaLogger.Log(this, "MacAddress解析成功");

                //开始获取标定记录
                var requestedMac = macAddress;
                // The callback may arrive after a reconnect; comparing with requestedMac discards
                // a record meant for a different device or an emptied MAC.
                valsaNiaHelper.valsaNiaNetwork.GetCalibrateRecord(requestedMac, (record) =>
                {
                    if (macAddress != requestedMac)
                    {
                        //可能断线重连了，丢弃这个失效的消息
                        return;
                    }
                    valsaNiaHelper.aimHandler.ResumeCalibrateRecord(record);
                });
            }
            else
            {
                ValsaNiaLogger.LogWarning(this, "MacAddress解析失败");
            }
        }

        /// <summary>
        /// Example: "{AA:BB:CC:DD:EE:FF}" passes, and lowercase hex fails because only uppercase
        /// letters are listed.
        /// </summary>
        private bool CheckIsMacValid(string mac)
        {
            if (mac == null)
            {
                return false;
            }

            var allChars = new char[]
            {
                '{',
                '}',
                ':',
                '0',
                '1',
                '2',
                '3',
                '4',
                '5',
                '6',
                '7',
                '8',
                '9',
                'A',
                'B',
                'C',
                'D',
                'E',
                'F'
            };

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
            foreach (var c in mac.ToCharArray())
            {
                if (Array.IndexOf(allChars, c) == -1)
                {
                    return false;
                }
            }
            // One brace on each side, six two-character octets and five colons give 1 + 12 + 5 + 1
            // = 19 characters.
            if (mac.Length != 19)
            {
                return false;
            }

            var subStrs = mac.Substring(1, mac.Length - 2).Split(':');
            if (subStrs.Length != 6)
            {
                return false;
            }
            foreach (var s in subStrs)
            {
                if (s.Length != 2)
                {
                    return false;
                }
                foreach (var c in s.ToCharArray())
                {
                    // Indexes 0 to 2 hold the braces and the colon, so each octet character must
                    // be a digit or A to F.
                    if (Array.IndexOf(allChars, c) <= 2)//保证MAC是16进制AF范围
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts text such as "{V1.2.3}": brace-wrapped, a leading V, then exactly three parts
        /// that int.TryParse accepts.
        /// </summary>
        private bool CheckIsVersionValid(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }

            if (!version.StartsWith("{"))
            {
                return false;
            }
            if (!version.EndsWith("}"))
            {
                return false;
            }
            // 去掉 前后括号
            string str = version.Substring(1, version.Length - 2);
            // 前两个：V
            if (!str.StartsWith("V"))
            {
                return false;
            }
            // "{V1.2}" gives two parts and "{V1.2.x}" fails the parse, so both are rejected.
            string[] splitStrArray = str.Substring(1).Split('.');
            if (splitStrArray.Length != 3)
            {
                return false;
            }
            foreach (var s in splitStrArray)
            {
                if (!int.TryParse(s, out _))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Called on each of the first 500 nine-axis packets until a valid version is stored; other
        /// packets only log a warning.
        /// </summary>
        private void ParseDeviceVersion(byte[] bytes)
        {
            var version = System.Text.Encoding.ASCII.GetString(bytes);
            version = version?.Trim();//去除\n之类的控制字符
            if (CheckIsVersionValid(version))
            {
                this.deviceVersion = version;
                ValsaNiaLogger.Log(this, "DeviceVersion解析成功：" + version);
            }
            else
            {
                ValsaNiaLogger.LogWarning(this, "DeviceVersion解析失败");
            }
        }
        #endregion



        #region 蓝牙cache



        /// <summary>
        /// The record for the current userTags/deviceId pair, or null before initAimDeviceInfo or
        /// after ResetAimDeviceInfoToNull.
        /// </summary>
        private AimDeviceInfo aimDeviceInfo = null;
        /// <summary>
        /// Keys are prefix, tags and id joined without a separator; userTags "u1" with deviceId 3
        /// gives "aim-device-info-u13".
        /// </summary>
        private string keyPrefix = "aim-device-info-";
        private string userTags = "";
        private int deviceId = -1;

        /// <summary>
        /// Removes the stored record, and the in-memory one, only when a record exists under that
        /// key.
        /// </summary>
        public void onClearAimDeviceInfoByDeviceId(string _userTags, int _deviceId)
        {
            var tempData = PlayerPrefs.GetString(keyPrefix + _userTags + _deviceId.ToString(), "");
            if (tempData != "")
            {
                PlayerPrefs.DeleteKey(keyPrefix + _userTags + _deviceId.ToString());
                ResetAimDeviceInfoToNull();
            }
        }

        /// <summary>
        /// Reads a stored record without touching aimDeviceInfo; returns null when nothing is
        /// stored.
        /// </summary>
        public AimDeviceInfo onGetAimDeviceInfos(string _userTags, int _deviceId)
        {
            var tempData = PlayerPrefs.GetString(keyPrefix + _userTags + _deviceId.ToString(), "");
            return tempData != "" ? JsonUtility.FromJson<AimDeviceInfo>(tempData) : null;
        }
        /// <summary>
        /// Leaves aimDeviceInfo unchanged when nothing is stored, so callers reset it first.
        /// </summary>
        private void OnGetAimDeviceInfo(string _userTags, int _deviceId)
        {
            var tempData = PlayerPrefs.GetString(keyPrefix + _userTags + _deviceId.ToString(), "");
            if (tempData != "")
            {
                aimDeviceInfo = JsonUtility.FromJson<AimDeviceInfo>(tempData);
            }
        }

        /// <summary>
        /// With empty tags nothing is persisted, though the in-memory record stays in use.
        /// </summary>
        private void OnSaveAimDeviceInfo(string _userTags, int _deviceId)
        {
            if(_userTags.Length == 0)
            {
                ValsaNiaLogger.LogError(this, "存储标识不存在!");
                return;
            }

            ValsaNiaLogger.Log(this, "OnSaveAimDeviceInfo [" + JsonUtility.ToJson(aimDeviceInfo) + "]");
            PlayerPrefs.SetString(keyPrefix + _userTags + _deviceId.ToString(), JsonUtility.ToJson(aimDeviceInfo));
        }

        /// <summary>
        /// Must run before a connection for MAC binding; with bRecreateDeviceInfo true, the stored
        /// record is replaced by an empty one, dropping its bound MAC.
        /// </summary>
        public void initAimDeviceInfo(string _userTags, int _deviceId, bool bRecreateDeviceInfo)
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


        /// <summary>
        /// Loads the stored record, creating and saving a fresh one only when none exists.
        /// </summary>
        private void onCreateAimDeviceInfoById()
        {
            ResetAimDeviceInfoToNull();
            OnGetAimDeviceInfo(userTags, deviceId);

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
            OnSaveAimDeviceInfo(userTags, deviceId);
        }

        /// <summary>
        /// Marks the MAC as bound and persists it immediately, so later sessions reject a different
        /// device.
        /// </summary>
        private void SetAimDeviceMac(string _mac)
        {
            aimDeviceInfo.setInitMac(_mac);
            OnSaveAimDeviceInfo(userTags, deviceId);
        }

        public void ResetAimDeviceInfoToNull()
        {
            aimDeviceInfo = null;
        }

        #endregion

        #region 通用

        private static HashSet<object> _ScanLocker = new HashSet<object>();
        private static int _NoneToConnectingStep = 0;

        /// <summary>
        /// Keeps only hexadecimal digits and uppercases them, so "aa-bb" becomes "AABB".
        /// </summary>
        internal static string NormalizeMac(string mac) => string.Concat(from c in mac
                                                               where Uri.IsHexDigit(c)
                                                               select c).ToUpper();
        #endregion

    }

    /// <summary>
    /// Public fields are what JsonUtility stores under the PlayerPrefs key.
    /// </summary>
    [Serializable]
    public class AimDeviceInfo
    {
        public int id;
        public string mac;
        public bool bInitMac = false;

        /// <summary>
        /// A new record starts with mac null and bInitMac false, so the first valid MAC parsed gets
        /// bound.
        /// </summary>
        public AimDeviceInfo(int _id)
        {
            id = _id;
        }

        public void setInitMac(string macTemp)
        {
            bInitMac = true;
            mac = macTemp;
        }
        public void resetInitMac()
        {
            bInitMac = false;
            mac = "";
        }
    }

    public class BluetoothDeviceConfig
    {
        public string deviceName;
        public string service;
        public string characteristicWrite;
        public string characteristicNotify;

        public static BluetoothDeviceConfig GetDefault()
        {
            var config = new BluetoothDeviceConfig();
            // Joined with " | " to match the '|' split and trim in OnScanEnded.
            config.deviceName = string.Join(" | ", new string[] { "Bbow_20210501", "HOUYI Pro", "Pistol", "Pistol M9",
                "Pistol M17", "Rifle M416", "ARTEMIS Pro", "APOLLO", "WDF-Baseball"
            });

            // Android uses the longer id prefixes and iOS the short ones; on other platforms the
            // three ids stay null.
            if (Application.platform == RuntimePlatform.Android)
            {
                config.service = "0000fff0";
                config.characteristicWrite = "0000fff2";
                config.characteristicNotify = "0000fff1";
            }
            else if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                config.service = "fff0";
                config.characteristicWrite = "fff2";
                config.characteristicNotify = "fff1";
            }
            return config;
        }

    }

}
