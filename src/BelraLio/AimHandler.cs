/*
 * Receives raw Bluetooth packets from the aim device and routes them by length and leading bytes
 * to the nine-axis handler, function-key events, the battery field or the infrared shot checker.
 * Axis9Handler pushes checked rotations in through SetNewRotation, Update eases gameRotation
 * toward that target each frame, and each write to gameRotation notifies listeners through
 * valsaNiaHelper. Start must run before OnDataReceived or any calibration call, because they all
 * use the m_axisHandler created there.
 */
using o0.Bow;
using UnityEngine;

namespace BelraLio
{
    public class AimHandler : MonoBehaviour
    {
        //蓝牙Aim基础信息
        public ValsaNiaHelper valsaNiaHelper;
        private AxisBaseHandler m_axisHandler;
        //九轴旋转
        private Quaternion _gameRotation = Quaternion.identity;

        public Quaternion gameRotation
        {
            get { return _gameRotation; }
            set
            {
                _gameRotation = value;
                // LookRotation of the rotated forward vector keeps only the facing direction.
                // Because the up vector defaults to world up, roll about the forward axis is
                // dropped before listeners see the rotation.
                Quaternion quaternion = Quaternion.LookRotation(_gameRotation * Vector3.forward);
                valsaNiaHelper.InvokeOnRotationUpdate(quaternion);
            }
        }

        private Quaternion newRotation = Quaternion.identity;


        // Use this for initialization
        void Start()
        {
            m_axisHandler = new Axis9Handler(this);
            m_axisHandler.Init();
        }

        public void ReinitAxisHandler()
        {
            m_axisHandler.Init();
        }

        public void SetNewRotation(o0.Geometry.Quaternion o0Quat)
        {
            Quaternion q = o0Quat.ToUnityQuaternion();
            // Non-finite components are rejected, so newRotation keeps its last finite value;
            // otherwise the Lerp in Update would carry NaN or Infinity into gameRotation.
            if (float.IsNaN(q.x) || float.IsNaN(q.y) || float.IsNaN(q.z) || float.IsNaN(q.w))
            {
                Debug.LogError("九轴Rotation存在Nan值,double:" + o0Quat.ToString()+",float:"+ q.ToString());
                return;
            }

            if (float.IsInfinity(q.x) || float.IsInfinity(q.y) || float.IsInfinity(q.z) || float.IsInfinity(q.w))
            {
                Debug.LogError("九轴Rotation存在Infinity值,double:" + o0Quat.ToString() + ",float:" + q.ToString());
                return;
            }
            newRotation = q;
        }


        public void Update()
        {
            // The blend factor is deltaTime * 7. At 60 fps that is about 0.117, so each frame
            // covers roughly 12% of the remaining gap. Quaternion.Lerp clamps t to 1, so a very
            // long frame snaps straight to the target.
            gameRotation = Quaternion.Lerp(gameRotation, newRotation, Time.deltaTime * 7);
        }


        public void OnDataReceived(byte[] bytes)
        {

            //两份数据：九轴/红外线、蓝牙占电量
            if (bytes.Length == 27 || bytes.Length == 39)
            {
                // Packets of 27 or 39 bytes go to the axis handler. Axis9Handler.Update reads
                // indexes 1 through 24, so both lengths are long enough.
                m_axisHandler.Update(bytes);
            }
            else if (bytes.Length == 2)
            {
                if (bytes[0] == 102 && bytes[1] == 49)
                {
                    valsaNiaHelper.InvokeOnFunctionKeyPress();
                }
                else if (bytes[0] == 102 && bytes[1] == 50)
                {
                    valsaNiaHelper.InvokeOnFunctionKeyLongPress();
                }
                else if (bytes[1] == 10)
                {
                    valsaNiaHelper.bluetoothAim.battery = bytes[0];
                }
            }
            else if (bytes[0] == 91)
            {
                //弓红外线
                valsaNiaHelper.shootChecker.OnInfraredDataReceived(bytes);
            }
        }

        /// <summary>
        /// 上层调用方法
        /// </summary>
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
            // After identity, gameRotation jumps to newRotation instead of easing toward it. This
            // also runs when the handler threw, and then it uses the previous target.
            gameRotation = newRotation;
        }

        /// <summary>
        /// 在射击的时候调用。矫正用
        /// </summary>
        public void NotifyAxisOnShot()
        {
            m_axisHandler.NotifyAxisOnShot();
        }


        /// <summary>
        /// 陀螺仪校准。矫正用
        /// </summary>
        public void StartGyrCalibration()
        {
            m_axisHandler.StartGyrCalibration();
        }

        public void StopGyrCalibration()
        {
            m_axisHandler.StopGyrCalibration();
        }

        public bool IsGyrCalibrating()
        {
            return m_axisHandler.IsGyrCalibrating();
        }

        public float GetGyrProgress()
        {
            return m_axisHandler.GetGyrProgress();
        }

        public bool IsGyrCompleted()
        {
            return m_axisHandler.IsGyrCompleted();
        }

        /// <summary>
        /// 磁力计校准。
        /// </summary>
        public void StartMagCalibration()
        {
            m_axisHandler.StartMagCalibration();
        }

        public bool IsMagCompleted()
        {
            return m_axisHandler.IsMagCompleted();
        }

        /// <summary>
        /// 当用户登录/切换蓝牙时，加载这台弓的九轴数据
        /// 未登录用户，或是新弓的第一次连接，将会拿不到九轴数据
        /// </summary>
        /// <param name="record"></param>
        public void ResumeCalibrateRecord(string record)
        {
            m_axisHandler.ResumeCalibrateRecord(record);
        }
    }
}
