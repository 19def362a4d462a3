/*
 * Acts as the facade of the SDK: Awake adds network, Bluetooth, aim and shot components to its own
 * GameObject, gives each a back-reference, and on Windows registers a Windows Bluetooth bridge.
 * Public methods forward account, leaderboard, Bluetooth and calibration calls to those
 * components. The components call the internal Invoke methods, which raise the public callbacks
 * inside try/catch so a subscriber exception is logged instead of reaching the component; rotation
 * callbacks pass only while connected. GetInstance lazily creates one shared instance kept across
 * scene loads, and NewInstance builds extra independent ones.
 */
using System;
using UnityEngine;
using BelraLio;

namespace BelraLio
{
    public class ValsaNiaHelper : MonoBehaviour
    {
        // 校准数据存储模式。
        public CalibrateDataStorageMode calibrateDataStorageMode = CalibrateDataStorageMode.Remote;

        /// <summary>
        /// Set only by GetInstance; instances from NewInstance or added to other GameObjects are
        /// never stored here.
        /// </summary>
        private static ValsaNiaHelper _Instance;
        /// <summary>
        /// These four references are filled in Awake; AddComponent runs Awake at once on an active
        /// GameObject, so they are set by the time GetInstance or NewInstance returns.
        /// </summary>
        internal ValsaNiaNetwork valsaNiaNetwork;
        internal BluetoothAim_SDK bluetoothAim;
        internal AimHandler_SDK aimHandler;
        internal ShootChecker_SDK shootChecker;

        private void Awake()
        {
            // Keeps this root GameObject, and with it all four components, alive across scene
            // loads; each NewInstance object is kept the same way.
            DontDestroyOnLoad(gameObject);

            // Added without keeping a reference to it.
            gameObject.AddComponent<AOTAdapter_SDK>();
            this.valsaNiaNetwork = gameObject.AddComponent<ValsaNiaNetwork>();
            this.bluetoothAim = gameObject.AddComponent<BluetoothAim_SDK>();
            this.aimHandler = gameObject.AddComponent<AimHandler_SDK>();
            this.shootChecker = gameObject.AddComponent<ShootChecker_SDK>();

            // Back-references are set only after all components are added, and each AddComponent
            // has already run that component's Awake, so those Awake methods see valsaNiaHelper as
            // null.
            this.valsaNiaNetwork.valsaNiaHelper = this;
            this.bluetoothAim.valsaNiaHelper = this;
            this.aimHandler.valsaNiaHelper = this;
            this.shootChecker.valsaNiaHelper = this;

            // Runs after bluetoothAim is assigned, because CreateBluetoothWindows reads it; on
            // other platforms no bridge is registered.
            if (BluetoothWindows.IsWindows())
            {
                BleWinHelper.RegisterTo(this, CreateBluetoothWindows(), "first");
            }
        }

        /// <summary>
        /// 全局唯一实例。请始终使用此方法获取实例
        /// </summary>
        public static ValsaNiaHelper GetInstance()
        {
            // Unity's overloaded bool test is false for both null and a destroyed object, so a
            // destroyed instance is replaced; Awake runs inside AddComponent, so the instance is
            // fully wired when stored.
            if (!_Instance)
                _Instance = new GameObject(typeof(ValsaNiaHelper).Name).AddComponent<ValsaNiaHelper>();

            return _Instance;
        }

        /// <summary>
        /// 创建新实例。只有在多人对战场景才应该使用
        /// </summary>
        public static ValsaNiaHelper NewInstance()
        {
            // Every call creates another GameObject with its own four components and, on Windows,
            // another bridge registration; the caller must keep the returned reference, since
            // GetInstance never returns it.
            return new GameObject(typeof(ValsaNiaHelper).Name).AddComponent<ValsaNiaHelper>();
        }

        /// <summary>
        /// 【蓝牙模块】获取蓝牙Windows桥接器。
        /// </summary>
        public BluetoothWindows CreateBluetoothWindows()
        {
            // Delegates to bluetoothAim, so it works only after Awake has assigned that component;
            // Awake itself calls it only on Windows.
            return this.bluetoothAim.CreateWindowBLE();
        }

        public delegate void BluetoothStatusChangedEvent(BluetoothStatusEnum oldStatus, BluetoothStatusEnum newStatus);

        /// <summary>
        /// Raised only through InvokeOnBluetoothStatusChanged, which shields the caller from
        /// subscriber exceptions.
        /// </summary>
        public event BluetoothStatusChangedEvent OnBluetoothStatusChanged;

        public delegate void BluetoothErrorEvent(BluetoothError error, string message);
        /// <summary>
        /// Raised only through InvokeOnBluetoothError, with the same exception shielding.
        /// </summary>
        public event BluetoothErrorEvent OnBluetoothError;

        /// <summary>
        /// 【框架模块】控制发送手机验证码
        /// </summary>
        /// <param name="phone">手机号码</param>
        /// <param name="language">字符串转换的语言枚举值</param>
        /// <param name="callback">回调</param>
        public void SendPhoneValidateCode(string phone, int language, Action<RequestResult> callback)
        {
            // This and the following account and leaderboard methods pass their arguments
            // unchanged to ValsaNiaNetwork and return nothing, so any result comes through the
            // callback.
            this.valsaNiaNetwork.SendPhoneValidateCode(phone, language, callback);
        }

        /// <summary>
        /// 【框架模块】确认手机验证码
        /// </summary>
        /// <param name="phone">手机号码</param>
        /// <param name="code">验证码</param>
        /// <param name="callback">回调</param>
        public void ValidatePhone(string phone, int code, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.ValidatePhoneCode(phone, code, callback);
        }

        /// <summary>
        /// 【框架模块】控制发送邮箱验证码
        /// </summary>
        /// <param name="email">邮箱</param>
        /// <param name="language">字符串转换的语言枚举值</param>
        /// <param name="callback">回调</param>
        public void SendEmailValidateCode(string email, int language, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.SendEmailValidateCode(email, language, callback);
        }

        /// <summary>
        /// 【框架模块】确认邮箱验证码
        /// </summary>
        /// <param name="email">邮箱</param>
        /// <param name="code">验证码</param>
        /// <param name="callback">回调</param>
        public void ValidateEmail(string email, int code, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.ValidateEmailCode(email, code, callback);
        }

        /// <summary>
        /// 注册账户。此方法需要提前获取验证码
        /// </summary>
        /// <param name="serverIndex">通行证服务器ID</param>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <param name="email">email</param>
        /// <param name="phone">手机</param>
        /// <param name="code">验证码</param>
        /// <param name="callback">回调</param>
        public void Register
            (int serverIndex, string username, string password, string email, string phone, int code,
                Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.RegisterByCode(serverIndex, username, password, email, phone, code, callback);
        }

        /// <param name="account">账户。邮箱、手机其中的一个</param>
        public void ResetPassword(int serverIndex, string account, string codeAccount, int code, string newPassword, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.ResetPasswordByAccount(serverIndex, account, codeAccount, code, newPassword, callback);
        }

        /// <summary>
        /// 【框架模块】登录到对应的服务器Server
        /// </summary>
        /// <param name="gameID">游戏ID</param>
        /// <param name="channelID">渠道ID</param>
        /// <param name="username">用户名</param>
        /// <param name="password">密码</param>
        /// <param name="callback">响应回调</param>
        public void Login(string gameID, string channelID, string username, string password, Action<LoginResult> callback)
        {
            // Results arrive as LoginResult rather than RequestResult; Logout below reports only a
            // bool.
            this.valsaNiaNetwork.Login(gameID, channelID, username, password, callback);
        }

        /// <summary>
        /// 【框架模块】当前服务器登出当前的ValsaNia登录账户。
        /// </summary>
        /// <param name="callback">响应回调</param>
        public void Logout(Action<bool> callback)
        {
            this.valsaNiaNetwork.Logout(callback);
        }

        /// <summary>
        /// 【框架模块】当前服务器获取用户信息
        /// </summary>
        /// <param name="callback">响应回调</param>
        public void GetUserInfo(Action<GetUserInfoResult> callback)
        {
            this.valsaNiaNetwork.GetUserInfo(callback);
        }

        /// <summary>
        /// 保存登录名称
        /// </summary>
        public void SaveUserName(string nickname, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.SaveUserName(nickname, callback);
        }

        /// <summary>
        /// 保存用户信息
        /// </summary>
        public void SaveUserInfo(UserInfoExtended userInfo, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.SaveUserInfo(userInfo, callback);
        }

        /// <summary>
        /// 【框架模块】当前服务器上传系统赛单人成绩
        /// </summary>
        public void UploadSeasonSinglePlayerGameRes(string secret, int score, Action<RequestResult> callback)
        {
            // The secret string is passed through as given, as in the other season and leaderboard
            // calls.
            this.valsaNiaNetwork.UploadSeasonSinglePlayerGameRes(secret, score, callback);
        }

        /// <summary>
        /// 【框架模块】当前服务器上传系统赛PK成绩
        /// </summary>
        public void UploadSeasonPKGameRes(string roomKey, string secret, int p2ID, int gameRes, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.UploadSeasonPKGameRes(roomKey, secret, p2ID, gameRes, callback);
        }

        /// <summary>
        /// 【框架模块】当前服务器获取系统赛排行榜
        /// </summary>
        public void GetSeasonRankListByGameType(string secret, int rankArea, string country, string state,
            string city, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.GetSeasonRankListByGameType(secret, rankArea, country, state, city, callback);
        }

        /// <summary>
        /// 【框架模块】当前服务器获取自定义排行榜
        /// </summary>
        public void GetSeasonRankListByCustom(string secret, int rankArea, string country, string state, string city,
            int rankType, int count, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.GetSeasonRankListByCustom(secret, rankArea, country, state, city, rankType, count, callback);
        }

        /// <summary>
        /// 获取个人排名
        /// </summary>
        public void GetUserRankByGameType(string secret, int rankArea, string country, string state, string city,
            int rankType, int count, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.GetUserRankByGameType(secret, rankArea, country, state, city, rankType, count, callback);
        }

        /// <summary>
        /// 【框架模块】当前服务器上传自定义成绩
        /// </summary>
        public void UploadCustomLeaderboardScore(string secret, int taskId, int difficultType, int modeType,
            int deviceType, int score, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.UploadCustomLeaderboardScore(secret, taskId, difficultType, modeType, deviceType, score, callback);
        }

        /// <summary>
        /// 【框架模块】当前服务器下载自定义成绩
        /// </summary>
        public void GetCustomLeaderboard(string secret, int taskId, int difficultType, int modeType, int deviceType,
            int timeType, Action<RequestResult> callback)
        {
            this.valsaNiaNetwork.GetCustomLeaderboard(secret, taskId, difficultType, modeType, deviceType, timeType, callback);
        }

        /// <summary>
        /// 【蓝牙模块】查询蓝牙模块当前状态。
        /// </summary>
        public BluetoothStatusEnum GetBluetoothStatus()
        {
            // Reads bluetoothAim fields directly, like the getters below, so values are whatever
            // that component last stored.
            return bluetoothAim.bluetoothStatus;
        }

        /// <summary>
        /// 【蓝牙模块】查询蓝牙模块是否已初始化。
        /// 如果该方法返回true，才可以调用其他的蓝牙模块相关方法。
        /// </summary>
        public bool IsBluetoothModuleInited()
        {
            // Per its summary, other Bluetooth methods assume this is true; none of the forwarding
            // methods here check it themselves.
            return bluetoothAim.moduleInited;
        }

        /// <summary>
        /// OnBluetoothModuleInited, OnShooting, the function-key actions and the two device
        /// callbacks are public delegate fields, not events: assigning with = replaces every
        /// earlier subscriber, and outside code may invoke them directly.
        /// </summary>
        public Action OnBluetoothModuleInited;

        /// <summary>
        /// The speed is the game arrow speed in m/s computed by ShootChecker_SDK.
        /// </summary>
        public delegate void ShootingEvent(float speed);

        public ShootingEvent OnShooting;

        public Action OnFunctionKeyPress;

        public Action OnFunctionKeyLongPress;

        public delegate void BleDeviceEvent(BluetoothDeviceType bleDeviceType, BluetoothDeviceStatus gunStatusEnum);
        public delegate void DeviceAndSystemInfoEvent(ConnectPlatform connectPlatform, BluetoothDeviceType bleDeviceType);

        public BleDeviceEvent OnBleDeviceState;
        public DeviceAndSystemInfoEvent OnDeviceAndSystemInfoEvent;

        public string GetMacAddress()
        {
            return bluetoothAim.macAddress;
        }

        /// <summary>
        /// 获取设备版本
        /// </summary>
        public string GetDeviceVersion()
        {
            return bluetoothAim.deviceVersion;
        }

        /// <summary>
        /// 电量值 1-100
        /// </summary>
        public int GetBattery()
        {
            return bluetoothAim.battery;
        }

        /// <summary>
        /// 设置要连接的设备名称
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        public void SetTargetDeviceName(string deviceName)
        {
            // Writes straight into bluetoothAim.deviceConfig; per Connect's summary, the name is
            // used by the next Connect.
            bluetoothAim.deviceConfig.deviceName = deviceName;
        }

        public void SetFilters(String name = "")
        {
            // Blank input clears the filter, e.g. null or "  " becomes the empty string; any other
            // name is stored untrimmed.
            if (!String.IsNullOrWhiteSpace(name))
                bluetoothAim.filters = name;
            else
                bluetoothAim.filters = "";
        }

        /// <summary>
        /// After SetFilters with blank input this returns the empty string.
        /// </summary>
        public String GetFilters()
        {
            return bluetoothAim.filters;
        }

        public void SetIsConnectName(bool useName)
        {
            // Only stores the flag on bluetoothAim; the choice between name and MAC matching is
            // made there.
            bluetoothAim.isConnectName = useName;
        }
        public bool GetIsConnectName()
        {
            return bluetoothAim.isConnectName;
        }

        public void SetConnectMacStr(String macStr)
        {
            // Unlike SetFilters, blank input is ignored and the previous MAC string stays, so this
            // method cannot clear it.
            if (!String.IsNullOrWhiteSpace(macStr))
                bluetoothAim.connectMacStr = macStr;
        }

        public String GetConnectMacStr()
        {
            // May still hold an earlier value, since SetConnectMacStr ignores blank input.
            return bluetoothAim.connectMacStr;
        }

        // 设置体感坐标系统
        public void SetSensorAxisType(SensorAxisType sensorAxisType)
        {
            // The axis type is stored on bluetoothAim, and the new value is logged in debug mode.
            this.bluetoothAim.sensorAxisType = sensorAxisType;

            ValsaNiaLogger.Log(this, "SetSensorAxisType:" + this.bluetoothAim.sensorAxisType.ToString());
        }

        /// <summary>
        /// 发起连接瞄具的操作。需要提前设置 deviceConfig.deviceName属性。
        /// 连接操作基本上是异步，是否连接成功会通过 OnBluetoothStatusChanged 事件回调。
        /// </summary>
        /// <param name="userTags">用户AD</param>
        /// <param name="deviceId">设备ID</param>
        /// <param name="bRecreateDeviceInfo">是否清空信息，重新获取</param>
        public void Connect(string userTags, int deviceId, bool bRecreateDeviceInfo = false)
        {
            // Invalid arguments only log and return, and ValsaNiaLogger writes nothing unless
            // isDebug is set, so a rejected call is silent while isDebug is false.
            if (userTags == null || userTags.Length == 0)
            {
                ValsaNiaLogger.LogError(this, "清除信息错误，userTags不能为空！");
                return;
            }

            if (deviceId <= 0)
            {
                ValsaNiaLogger.LogError(this, "清除信息错误，deviceId 不能小于等于 0！");
                return;
            }

            this.bluetoothAim.initAimDeviceInfo(userTags, deviceId, bRecreateDeviceInfo);
            this.bluetoothAim.Connect();
        }

        /// <summary>
        /// 清除设备数据
        /// </summary>
        /// <param name="userTags">用户AD</param>
        /// <param name="deviceId">设备ID</param>
        public void ClearDeviceInfo(string userTags, int deviceId)
        {
            if (userTags == null || userTags.Length == 0)
            {
                ValsaNiaLogger.LogError(this, "清除信息错误，userTags不能为空！");
                return;
            }

            if (deviceId <= 0)
            {
                ValsaNiaLogger.LogError(this, "清除信息错误，deviceId 不能小于等于 0！");
                return;
            }

            // Runs only after the same argument checks as Connect; nothing is cleared when they
            // fail.
            this.bluetoothAim.onClearAimDeviceInfoByDeviceId(userTags, deviceId);
        }

        /// <summary>
        /// 获取设备数据(按设备ID)
        /// </summary>
        /// <param name="userTags">用户AD</param>
        /// <param name="deviceId">设备ID</param>
        public AimDeviceInfo GetDeviceInfo(string userTags, int deviceId)
        {
            if (userTags == null || userTags.Length == 0)
            {
                ValsaNiaLogger.LogError(this, "清除信息错误，userTags不能为空！");
                // Invalid arguments give null, so callers must handle a null result.
                return null;
            }

            if (deviceId <= 0)
            {
                ValsaNiaLogger.LogError(this, "清除信息错误，deviceId 不能小于等于 0！");
                return null;
            }

            return this.bluetoothAim.onGetAimDeviceInfos(userTags, deviceId);
        }

        /// <summary>
        /// 发起断开连接瞄具。该操作基本上是异步，以事件形式返回断开连接的结果。
        /// </summary>
        public void Disconnect()
        {
            bluetoothAim.Disconnect();
        }

        public delegate void RotationUpdateEvent(Quaternion rotation);

        /// <summary>
        /// OnRotationUpdate and OnSixAxisRotationUpdate are real events, so only this class can
        /// raise them, through Invoke methods that check the connection status first.
        /// </summary>
        public event RotationUpdateEvent OnRotationUpdate;

        public delegate void SixAxisRotationUpdateEvent(Vector3 eulerAngles);

        public event SixAxisRotationUpdateEvent OnSixAxisRotationUpdate;

        /// <summary>
        /// 开始同步旋转矢量。在触发OnBluetoothStatus = Connected事件后使用该方法打开蓝牙瞄具的姿态同步功能。
        /// </summary>
        public bool StartRotationSensor()
        {
            // The returned flag is the request result from bluetoothAim, as are those of the three
            // sensor methods below.
            return bluetoothAim.RequestOpen9Axis();
        }

        /// <summary>
        /// 结束同步旋转矢量。
        /// </summary>
        public bool StopRotationSensor()
        {
            return bluetoothAim.RequestClose9Axis();
        }

        /// <summary>
        /// 开始识别射击。
        /// </summary>
        public bool StartShootingSensor()
        {
            return bluetoothAim.RequestOpenInfrared();
        }

        /// <summary>
        /// 结束识别射击。
        /// </summary>
        public bool StopShootingSensor()
        {
            return bluetoothAim.RequestCloseInfrared();
        }

        /// <summary>
        /// 开始陀螺仪校准
        /// </summary>
        public void StartGyrCalibration()
        {
            // The calibration and aim-reset methods below forward to aimHandler, which the
            // progress and completion queries read back.
            this.aimHandler.StartGyrCalibration();
        }

        /// <summary>
        /// 结束陀螺仪校准
        /// </summary>
        public void StopGyrCalibration()
        {
            this.aimHandler.StopGyrCalibration();
        }

        /// <summary>
        /// 是否在陀螺仪校准中
        /// </summary>
        public bool IsGyrCalibrating()
        {
            return this.aimHandler.IsGyrCalibrating();
        }

        /// <summary>
        /// 返回陀螺仪进度1-100
        /// </summary>
        public float GetGyrProgress()
        {
            return this.aimHandler.GetGyrProgress();
        }

        /// <summary>
        /// 陀螺仪是否已经校准完成
        /// </summary>
        public bool IsGyrCompleted()
        {
            return this.aimHandler.IsGyrCompleted();
        }

        /// <summary>
        /// 开始磁力计校准
        /// </summary>
        public void StartMagCalibration()
        {
            this.aimHandler.StartMagCalibration();
        }

        /// <summary>
        /// 磁力计是否已经校准完成
        /// </summary>
        public bool IsMagCompleted()
        {
            return this.aimHandler.IsMagCompleted();
        }

        /// <summary>
        /// 重置瞄准姿态
        /// </summary>
        public void ResetAim()
        {
            this.aimHandler.DoIdentity();
        }

        public void ResetSixAxisIdentity()
        {
            // Resets six-axis fusion in bluetoothAim, separate from ResetAim, which goes to
            // aimHandler.
            this.bluetoothAim.ResetSixAxisFusion();
        }

        internal void InvokeOnBluetoothStatusChanged(BluetoothStatusEnum oldStatus, BluetoothStatusEnum newStatus)
        {
            // Every Invoke method wraps the call in try/catch and logs with Debug.LogError, which
            // isDebug does not gate; an exception in one subscriber of a multicast delegate still
            // skips the subscribers after it.
            try
            {
                this.OnBluetoothStatusChanged?.Invoke(oldStatus, newStatus);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        internal void InvokeOnBluetoothError(BluetoothError error, string message)
        {
            try
            {
                this.OnBluetoothError?.Invoke(error, message);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        internal void InvokeOnFunctionKeyPress()
        {
            try
            {
                this.OnFunctionKeyPress?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        internal void InvokeOnFunctionKeyLongPress()
        {
            try
            {
                this.OnFunctionKeyLongPress?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        internal void InvokeOnRotationUpdate(Quaternion rotation)
        {
            // Rotation updates arriving in any status other than Connected are dropped before any
            // subscriber is called.
            if (bluetoothAim.bluetoothStatus != BluetoothStatusEnum.Connected) return;
            try
            {
                this.OnRotationUpdate?.Invoke(rotation);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// Called by ShootChecker_SDK for every shot packet that is not a repeated ID, whether or
        /// not its checksum matched.
        /// </summary>
        internal void InvokeOnShooting(float speed)
        {
            try
            {
                this.OnShooting?.Invoke(speed);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        internal void InvokeOnBluetoothModuleInited()
        {
            try
            {
                this.OnBluetoothModuleInited?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// Called by ShootChecker_SDK for magazine and chamber changes.
        /// </summary>
        internal void InvokeOnBleDevice(BluetoothDeviceType bleDeviceType, BluetoothDeviceStatus gunStatusEnum)
        {
            try
            {
                this.OnBleDeviceState?.Invoke(bleDeviceType, gunStatusEnum);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        /// <summary>
        /// Called after each device-info packet, with the stored platform and device type.
        /// </summary>
        internal void InvokeOnDeviceAndSystemInfoEvent(ConnectPlatform connectPlatform, BluetoothDeviceType bleDeviceType)
        {
            try
            {
                this.OnDeviceAndSystemInfoEvent?.Invoke(connectPlatform, bleDeviceType);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        internal void InvokeOnSixAxisRotationUpdate(Vector3 eulerAngles)
        {
            // Same Connected check as InvokeOnRotationUpdate.
            if (bluetoothAim.bluetoothStatus != BluetoothStatusEnum.Connected) return;
            try
            {
                this.OnSixAxisRotationUpdate?.Invoke(eulerAngles);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
    }
}
