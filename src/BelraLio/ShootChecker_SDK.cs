/*
 * Each handler reads fixed byte positions of one packet: the infrared handler turns two timing
 * bytes into a game arrow speed, acknowledges a packet with a matching checksum and raises the
 * shooting event, while the others raise device-state events. The device type and platform from
 * the info packet are kept in fields and reused by the magazine and chamber reports.
 */
using System;
using UnityEngine;

namespace BelraLio
{
    /// <summary>
    /// Turns infrared shot packets into arrow speed and reports magazine, chamber and device-info
    /// packets to ValsaNiaHelper.
    /// </summary>
    public class ShootChecker_SDK : MonoBehaviour
    {
        public ValsaNiaHelper valsaNiaHelper;

        /// <summary>
        /// Starts at -1, outside the byte range 0..255, so the first shot is never dropped; only a
        /// repeat of the immediately preceding ID is ignored.
        /// </summary>
        private int _lastShootID = -1;

        public float gameArrowSpeed = 0;

        public float gameArrowWeight = 20f;

        public float solidArrowWeight = 75f;

        private BluetoothDeviceType bluetoothDeviceType = BluetoothDeviceType.NONE;

        private ConnectPlatform connectPlatform = ConnectPlatform.NONE;

        /// <summary>
        /// 红外数据
        /// </summary>
        public void OnInfraredDataReceived(byte[] bytes)
        {
            // The packet needs at least five bytes: byte 1 is the shot ID, bytes 2 and 3 are time
            // intervals in units of 0.1 ms, and byte 4 is the checksum.
            int shootID = bytes[1];
            if (shootID == _lastShootID) return;

            // The ID is recorded before the checksum is checked, so a corrupt packet still blocks
            // a repeat of its ID.
            _lastShootID = shootID;

            // 毫秒(ms)
            var time1 = bytes[2] * 0.1f;
            // 毫秒(ms)
            var time2 = bytes[3] * 0.1f;

            // 总共用了多少毫秒(ms)
            var time = time1 + time2;

            // The low 8 bits of the sum of bytes 0 to 3 must equal byte 4; e.g. 0x10 + 0x05 + 0x14
            // + 0x1E = 0x47.
            var sum = (bytes[0] + bytes[1] + bytes[2] + bytes[3]) & 0xff;
            var checkSum = sum == bytes[4];

            // m/s 根据发射光管的间隔距离和用时 计算出来的 (0.05m / (时间ms/1000))，得出是m/s
            var arrowSpeed = (0.05f / (time / 1000));

            // 放大游戏中的箭速度
            gameArrowSpeed = Mathf.Sqrt((arrowSpeed * arrowSpeed) * solidArrowWeight / gameArrowWeight);

            // Worked case: bytes 2 and 3 of 20 and 30 give 2.0 + 3.0 = 5 ms, 0.05 / 0.005 = 10
            // m/s, and with weights 75 and 20 a game speed of sqrt(100 * 75 / 20) ≈ 19.4 m/s; zero
            // times give an infinite speed.
            string msg = string.Format("序号{0}，时区1：{1}毫秒，时区2：{2}毫秒，校验：{3}，实体箭速度：{4}m/s，游戏箭速度：{5}m/s"
                , shootID, time1, time2, checkSum, arrowSpeed, gameArrowSpeed);

            ValsaNiaLogger.Log(this, msg);

            // Only a packet with a valid checksum is acknowledged to the device, but the axis
            // notification and shooting event below run either way.
            if (checkSum)
                this.valsaNiaHelper.bluetoothAim.ReplyInfraredShoot();

            this.valsaNiaHelper.aimHandler.NotifyAxisOnShot();

            this.valsaNiaHelper.InvokeOnShooting(gameArrowSpeed);
        }

        public void ReplyGun(byte[] bytes)
        {
            var response = BluetoothDecryptor.GetResponse(bytes);
            valsaNiaHelper.bluetoothAim.ReplyByte(response);
        }

        // 切换弹夹
        public void UpdateTheMagazine(byte[] bytes)
        {
            ValsaNiaLogger.Log(this, "切换弹夹后：" + BitConverter.ToString(bytes));

            BluetoothDeviceType deviceType = this.bluetoothDeviceType == BluetoothDeviceType.NONE ? BluetoothDeviceType.HOUYIPro : this.bluetoothDeviceType;

            // Until an info packet sets the device type, reports are attributed to HOUYIPro; only
            // 0 and 1 in byte 1 raise an event, any other value is ignored after logging.
            if (bytes[1] == 0)
            {
                valsaNiaHelper.InvokeOnBleDevice(deviceType, BluetoothDeviceStatus.MagazineSeparation);
            }
            else if (bytes[1] == 1)
            {
                valsaNiaHelper.InvokeOnBleDevice(deviceType, BluetoothDeviceStatus.MagazineLoading);
            }
        }

        // 操作上膛
        public void UpdateChamberState(byte[] bytes)
        {
            ValsaNiaLogger.Log(this, "操作上膛状态：" + BitConverter.ToString(bytes));

            BluetoothDeviceType deviceType = this.bluetoothDeviceType == BluetoothDeviceType.NONE ? BluetoothDeviceType.HOUYIPro : this.bluetoothDeviceType;

            if (bytes[1] == 0)
            {
                valsaNiaHelper.InvokeOnBleDevice(deviceType, BluetoothDeviceStatus.ChamberEmpty);
            }
            else if (bytes[1] == 1)
            {
                valsaNiaHelper.InvokeOnBleDevice(deviceType, BluetoothDeviceStatus.Chambered);
            }
        }

        // 发送设备和系统信息
        public void UpdateDeviceAndSysInfo(byte[] bytes)
        {
            // Byte 1 selects the device type and byte 2 the platform; an unknown value leaves the
            // previous setting in place, and the event is raised with the stored values either
            // way.
            switch (bytes[1])
            {
                case 1:
                    this.bluetoothDeviceType = BluetoothDeviceType.HOUYIPro;
                    break;
                case 2:
                    this.bluetoothDeviceType = BluetoothDeviceType.ARTEMISPro;
                    break;
                case 3:
                    this.bluetoothDeviceType = BluetoothDeviceType.PistolM9;
                    break;
                case 4:
                    this.bluetoothDeviceType = BluetoothDeviceType.APOLLO;
                    break;
                case 5:
                    this.bluetoothDeviceType = BluetoothDeviceType.PistolM17;
                    break;
                case 6:
                    this.bluetoothDeviceType = BluetoothDeviceType.RifleM416;
                    break;
                default:
                    break;
            }

            switch (bytes[2])
            {
                case 1:
                    this.connectPlatform = ConnectPlatform.PHONE;
                    break;
                case 2:
                    this.connectPlatform = ConnectPlatform.PC;
                    break;
                case 3:
                    this.connectPlatform = ConnectPlatform.VR;
                    break;
                default:
                    break;
            }

            ValsaNiaLogger.Log(this, "设备类型:" + this.bluetoothDeviceType.ToString());
            ValsaNiaLogger.Log(this, "系统类型:" + this.connectPlatform.ToString());

            valsaNiaHelper.InvokeOnDeviceAndSystemInfoEvent(this.connectPlatform, this.bluetoothDeviceType);
        }
    }

}
