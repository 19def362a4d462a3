/*
 * Holds the enumerations shared across BelraLio for Bluetooth connection and device state,
 * connection platform, device model, sensor axis type, Bluetooth error codes and calibration
 * storage location.
 */
namespace BelraLio
{
    // 蓝牙状态
    public enum BluetoothStatusEnum
    {
        None = 0,
        Connecting = 1,
        Connected = 2
    }

    // 游戏平台
    public enum ConnectPlatform
    {
        NONE = 0,
        PHONE = 1,
        PC = 2,
        VR = 3
    }

    // 蓝牙设备类型
    public enum BluetoothDeviceType
    {
        /// <summary>
        /// NONE is -1, so the value 0 names a real device model.
        /// </summary>
        NONE = -1,
        HOUYIPro = 0,
        ARTEMISPro = 1,
        Pistol1 = 2,
        PistolM9 = 3,
        APOLLO = 4,
        PistolM17 = 5,
        RifleM416 = 6,
    }

    /// 设备传感器轴类型
    public enum SensorAxisType
    {
        NineAxisSensor = 0,
        SixAxisSensor = 1,
    }

    // 蓝牙设备状态
    public enum BluetoothDeviceStatus
    {
        /// <summary>
        /// None is 0, the default for a field that has not been set yet.
        /// </summary>
        None = 0,
        MagazineSeparation = 1,     //弹匣分离状态
        MagazineLoading = 2,        //弹匣装载状态
        Chambered = 3,              //上膛状态
        ChamberEmpty = 4,           //空膛状态
    }

    // 蓝牙错误码
    public enum BluetoothError
    {
        Unknown = 0,
        BluetoothNotEnabled = 1,    //未打开蓝牙
        LocationPermissionNotGranted = 2,        //未打开定位
        ScanPermissionNotGranted = 3,   //未允许应用程序扫描
        ScanNotFoundTargetDevice = 4,   //扫描不到目标设备
        MacAddressAndDeviceMismatch = 5   //mac地址和设备不匹配
    }

    /// <summary>
    /// Selects the PlayerPrefs or the server branch in SaveCalibrateRecord and GetCalibrateRecord.
    /// </summary>
    public enum CalibrateDataStorageMode
    {
        Local = 0,
        Remote = 1,
    }
}
