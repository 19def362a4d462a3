/*
 * Receives raw packets from a Bluetooth aiming device. Motion frames go to a nine-axis handler,
 * and other frames go to key, battery and shooting callbacks on valsaNiaHelper. SetNewRotation
 * sets a target rotation, and Update eases gameRotation toward it every frame. Each assignment to
 * gameRotation pushes a roll-free look rotation to valsaNiaHelper. The handler is created in
 * Start, so every method that forwards to it needs Start to have run first.
 */
using o0.Bow;
using UnityEngine;

namespace BelraLio
{
    public class AimHandler_SDK : MonoBehaviour
    {
        public ValsaNiaHelper valsaNiaHelper;
        Quaternion _gameRotation = Quaternion.identity;
        public Quaternion gameRotation
        {
            get => _gameRotation;
            set
            {
                _gameRotation = value;
                // Only the forward direction is kept, and LookRotation rebuilds the rotation with
                // the default up vector, so roll is dropped before listeners see it.
                var forward = _gameRotation * Vector3.forward;
                var quaternion = Quaternion.LookRotation(forward);
                valsaNiaHelper.InvokeOnRotationUpdate(quaternion);
            }
        }
        private AxisBaseHandler_SDK m_axisHandler;

        private void Start()
        {
            m_axisHandler = new Axis9Handler_SDK(this);
            m_axisHandler.Init();
        }

        public void ReinitAxisHandler()
        {    
            m_axisHandler.Init();
        }
        Quaternion newRotation = Quaternion.identity;

        public void SetNewRotation(o0.Geometry.Quaternion o0Quat)
        {
            Quaternion tmp = o0Quat.ToUnityQuaternion();
            // The check runs after the double-to-float conversion, so components that overflow
            // float range and become infinity are caught too. A rejected value leaves the previous
            // target in place.
            if(float.IsNaN(tmp.x)||float.IsNaN(tmp.y)||float.IsNaN(tmp.z)||float.IsNaN(tmp.w))
            {
                Debug.LogError("九轴Rotation存在Nan值,double:" + o0Quat.ToString() + ",float:" + tmp.ToString());
            }
            else if (float.IsInfinity(tmp.x) || float.IsInfinity(tmp.y) || float.IsInfinity(tmp.z) || float.IsInfinity(tmp.w))
            {
                Debug.LogError("九轴Rotation存在Infinity值,double:" + o0Quat.ToString() + ",float:" + tmp.ToString());
            }
            else
                newRotation = tmp;
        }
        public void Update()
        {
            // The factor is deltaTime*7. At 60 fps (0.0167 s) it is about 0.117, closing about 12%
            // of the remaining gap per frame. Frames longer than about 0.143 s clamp it to 1 and
            // snap to the target.
            gameRotation = Quaternion.Lerp(gameRotation, newRotation, Time.deltaTime * 7);
        }
        public void OnDataReceived(byte[] bytes)
        {
            // Frames of 27 or 39 bytes are motion data, and every other length falls through to
            // the short command checks below.
            if (bytes.Length == 27 || bytes.Length == 39)
            {
                m_axisHandler.Update(bytes);
            }
            else
            {
                // The two-byte test comes first, so a two-byte packet never reaches the first-byte
                // shooting dispatch, even if its first byte matches one of those codes.
                if (bytes.Length == 2)
                {
                    if (bytes[0] == 0x66 && bytes[1] == 0x31)
                    {
                        valsaNiaHelper.InvokeOnFunctionKeyPress();
                    }
                    else if (bytes[0] == 0x66 && bytes[1] == 0x32)
                    {
                        valsaNiaHelper.InvokeOnFunctionKeyLongPress();
                    }
                    else if (bytes[1] == 0x0A)
                    {
                        // Any other two-byte packet whose second byte is 0x0A carries the battery
                        // level in its first byte. Two-byte packets that match nothing are
                        // ignored.
                        valsaNiaHelper.bluetoothAim.battery = bytes[0];
                    }
                }
                //螺栓式枪的接口开始
                else if (bytes[0] == 0x5B) //红外数据
                {
                    valsaNiaHelper.shootChecker.OnInfraredDataReceived(bytes);
                }
                else if (bytes[0] == 0x5A) //打靶数据
                {
                    valsaNiaHelper.shootChecker.ReplyGun(bytes);
                }
                else if (bytes[0] == 0x5C) //弹夹数据
                {
                    valsaNiaHelper.shootChecker.UpdateTheMagazine(bytes);
                }
                else if (bytes[0] == 0x60) //弹仓数据
                {
                    valsaNiaHelper.shootChecker.UpdateChamberState(bytes);
                }
                else if (bytes[0] == 0x5E) //系统信息
                {
                    valsaNiaHelper.shootChecker.UpdateDeviceAndSysInfo(bytes);
                }

                //螺栓式枪的接口结束
            }
        }

        public void DoIdentity()
        {
            try
            {
                m_axisHandler.DoIdentity();
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("DoIdentity:" + e.Message);
            }
            // Snaps gameRotation to the current target without easing, and runs even if the
            // handler threw.
            gameRotation = newRotation;
        }

        public void NotifyAxisOnShot()
        {
            m_axisHandler.NotifyAxisOnShot();
        }

        #region 校准
        /// <summary>
        /// 开始陀螺仪校准
        /// </summary>
        public void StartGyrCalibration()
        {
            m_axisHandler.StartGyrCalibration();
        }
        /// <summary>
        /// 停止陀螺仪校准
        /// </summary>
        public void StopGyrCalibration()
        {
            m_axisHandler.StopGyrCalibration();
        }

        public bool IsGyrCalibrating()
        {
            return m_axisHandler.IsGyrCalibrating();
        }

        /// <summary>
        /// 获取陀螺仪校准进度 0-1
        /// </summary>
        /// <returns></returns>
        public float GetGyrProgress()
        {
            return m_axisHandler.GetGyrProgress();
        }
        /// <summary>
        /// 陀螺仪是否校准完成
        /// </summary>
        /// <returns></returns>
        public bool IsGyrCompleted()
        {
            return m_axisHandler.IsGyrCompleted();
        }
        /// <summary>
        /// 开始地磁校准
        /// </summary>
        public void StartMagCalibration()
        {
            m_axisHandler.StartMagCalibration();
        }
        /// <summary>
        /// 地磁是否已经校准
        /// </summary>
        /// <returns></returns>
        public bool IsMagCompleted()
        {
            return m_axisHandler.IsMagCompleted();
        }
        /// <summary>
        /// 从记录里面恢复
        /// </summary>
        public void ResumeCalibrateRecord(string record)
        {
            m_axisHandler.ResumeCalibrateRecord(record);
        }
        #endregion

    }
}
