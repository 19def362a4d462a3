/*
 * Implements the nine-axis handler. It slices each sensor packet into three six-byte groups plus
 * bytes 1 to 4, feeds them to the fusion object _9Axis, and forwards the resulting quaternion to
 * AimHandler.SetNewRotation. Around every update it watches gyroscope and magnetometer
 * calibration. When calibration finishes, it serializes _9Axis.Attitude with AttitudeJson and
 * hands the result to the network layer, keyed by the device MAC address. ResumeCalibrateRecord
 * restores such a record but discards it if its byte-axis indexes differ from this handler's. The
 * identity vectors are stored separately in PlayerPrefs, and Init must run before any other
 * member.
 */
using o0.Bow;
using o0.Geometry;
using o0.IMU;
using Newtonsoft.Json;
using System;
using System.Reflection;
using UnityEngine;

namespace BelraLio
{
    public class Axis9Handler : AxisBaseHandler
    {
        private o09AxisAfterPririVioFromDll_SDK _9Axis;
        private bool _magCompleted = false;
        /// <summary>
        /// These indexes go to the fusion object and to any reset _9AxisPreProcessor, and
        /// IsAxisRight compares them with a restored record. Changing them therefore causes saved
        /// calibration records to be discarded.
        /// </summary>
        public Vector<int> GyrByteIndex = new Vector<int>(-3, -2, -1);
        public Vector<int> AccByteIndex = new Vector<int>(-3, -2, -1);
        public Vector<int> MagByteIndex = new Vector<int>(3, 2, -1);
        private AttitudeJson attitudeJson = new AttitudeJson();

        public Axis9Handler(AimHandler aimHandler) : base(aimHandler)
        {

        }

        public override void Init()
        {
            // Builds a new fusion object, which drops earlier states and calibration. The stored
            // identity vectors are then reapplied; ReinitAxisHandler reaches this method as well.
            _9Axis = new o09AxisAfterPririVioFromDll_SDK(GyrByteIndex, AccByteIndex, MagByteIndex);
            LoadIdentity();
        }

        public override void Update(byte[] bytes)
        {
            // The gyroscope check runs before the sample and the magnetometer check after it. A
            // magnetometer calibration completed by this packet is therefore saved in the same
            // call.
            UpdateCheckGyrCompleted();
            o0.Geometry.Quaternion newRotation = o0.Geometry.Quaternion.Identity;

            // The lock guards against other calls that use _9Axis. If the update throws, the last
            // rotation is kept.
            try
            {
                lock (_9Axis)
                {
                    // The three groups are bytes 13–18, 7–12 and 19–24, followed by bytes 1–4
                    // passed singly. Index 0 and anything after 24 are not used, so a packet needs
                    // at least 25 bytes.
                    newRotation = _9Axis.Update(
                        new byte[]{ bytes[13], bytes[14], bytes[15], bytes[16], bytes[17], bytes[18] },
                        new byte[]{ bytes[7], bytes[8], bytes[9], bytes[10], bytes[11], bytes[12] },
                        new byte[]{ bytes[19], bytes[20], bytes[21], bytes[22], bytes[23], bytes[24] },
                        bytes[1],bytes[2],bytes[3], bytes[4]);
                }
                m_aimHandler.SetNewRotation(newRotation);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            UpdateCheckMagCompleted();
        }

        private void UpdateCheckGyrCompleted()
        {
            // Progress of at least 1 means GyrCalibrater.Count has reached 2000. Calibration is
            // switched off before saving, so the next packet sees GyrCalibrate false and does not
            // save again.
            if (_9Axis.Attitude.GyrCalibrate && GetGyrProgress() >= 1f)
            {
                StopGyrCalibration();
                SaveCalibrateRecord();
            }
        }

        private void UpdateCheckMagCompleted()
        {
            bool currentState = IsMagCompleted();
            // Saves only when completion changes from false to true, so one completion causes one
            // save rather than one per packet.
            if (currentState && !_magCompleted)
            {
                SaveCalibrateRecord();
            }
            _magCompleted = currentState;
        }

        private void CorrectMagCompleted()
        {
            // Syncs the flag without saving, so a restored record that is already complete is not
            // saved again on the next Update.
            _magCompleted = IsMagCompleted();
        }

        public override void DoIdentity()
        {
            // With no states there is no last quaternion to send, so identity is neither set nor
            // saved.
            if (_9Axis.States.Count == 0)
            {
                return;
            }
            SetIdentityAndSave();
            // Sends the newest state's quaternion right away; AimHandler.DoIdentity then snaps
            // gameRotation to it.
            m_aimHandler.SetNewRotation(_9Axis.getLastState().Qua);
        }

        public override void NotifyAxisOnShot()
        {
            // The arguments are OnShot's TrackBack, ShakeFrame and AccVarianceInput. The first
            // value replays up to the last 100 states.
            _9Axis.OnShot(100, 100, 100000);
        }

        public override void StartGyrCalibration()
        {
            _9Axis.Attitude.GyrCalibrate = true;
        }

        public override void StopGyrCalibration()
        {
            _9Axis.Attitude.GyrCalibrate = false;
        }

        public override bool IsGyrCalibrating()
        {
            return _9Axis.Attitude.GyrCalibrate;
        }

        public override float GetGyrProgress()
        {
            // Progress is Count / 2000, so 500 samples give 0.25. The value is not clamped here.
            return _9Axis.Attitude.GyrCalibrater.Count / 2000f;
        }

        public override bool IsGyrCompleted()
        {
            return _9Axis.Attitude.GyrCalibrater.Count >= 2000;
        }

        public override void StartMagCalibration()
        {
            // Replaces the calibrater with a fresh one, discarding earlier magnetometer progress.
            // It uses the same arguments as AttitudeJson's factory for this type.
            _9Axis.Attitude.MagCalibrater = new MagnetometerAutoCalibrater(0.001, 1000, 0, 5);
        }


        public override bool IsMagCompleted()
        {
            return _9Axis.Attitude.MagCalibrater.Complete;
        }


        public override void SaveCalibrateRecord()
        {
            try
            {
                ValsaNiaLogger.Log(this,"开始序列化九轴数据");
                // Serialization happens before the checks, so the log always shows the length. The
                // record reaches the network only when both calibrations are complete and the MAC
                // address is not null. Otherwise the method logs and returns, and any exception is
                // logged rather than rethrown.
                string json = attitudeJson.Stringify(_9Axis.Attitude);
                if (!string.IsNullOrEmpty(json))
                {
                    ValsaNiaLogger.Log(this, string.Format("九轴数据序列化完成(长度{0})\nGyrMeanLen:{1}\nMagVariance:{2}", json.Length, _9Axis.Attitude.GyrCalibrater.Mean.Length,_9Axis.Attitude.MagCalibrater.Variance));

                    if (!IsGyrCompleted())
                    {
                        ValsaNiaLogger.LogWarning(this, "陀螺仪未校准，因校准数据不完整无法上传！");
                        return;
                    }
                    if (!IsMagCompleted()) 
                    { 
                        ValsaNiaLogger.LogWarning(this, "地磁计未校准，因校准数据不完整无法上传！"); 
                        return; 
                    }
                    string macAddress = m_aimHandler.valsaNiaHelper.bluetoothAim.macAddress;
                    if(macAddress == null)
                    {
                        Debug.Log("MacAddress为null，无法上传校准记录！");
                        return;
                    }
                    m_aimHandler.valsaNiaHelper.valsaNiaNetwork.SaveCalibrateRecord(macAddress, json);
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }

        }

        public override void ResumeCalibrateRecord(string record)
        {
            try
            {
                ValsaNiaLogger.Log(this, string.Format("成功加载服务端的九轴数据(长度{0})",record.Length));
                // Parse replaces the whole Attitude, including both calibrators. If record is null
                // or parsing throws, the catch logs the error and the previous Attitude stays in
                // place.
                _9Axis.Attitude = attitudeJson.Parse<_9AxisPreProcessor>(record);
                ValsaNiaLogger.Log(this, string.Format("九轴数据恢复成功\nGyrMeanLen:{0}\nMagVariance:{1}", _9Axis.Attitude.GyrCalibrater.Mean.Length, _9Axis.Attitude.MagCalibrater.Variance));
                //检查是否与现在的设置的轴向相同
                //如果不相同，则重置陀螺仪和地磁计的数据
                if (!IsAxisRight())
                {
                    _9Axis.Attitude = new _9AxisPreProcessor(GyrByteIndex, AccByteIndex, MagByteIndex, false);
                    ValsaNiaLogger.LogWarning(this, "跟保存的轴向不相同，重置校准记录！");
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            // Runs after success or failure, so _magCompleted matches whichever Attitude is now
            // installed.
            CorrectMagCompleted();
        }

        private bool IsAxisRight()
        {
            Type type = _9Axis.Attitude.GetType();
            //通过反射获取值
            object savedGyrByteIndex = type.GetField("GyrByteIndex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_9Axis.Attitude);
            object savedAccByteIndex = type.GetField("AccByteIndex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_9Axis.Attitude);
            object savedMagByteIndex = type.GetField("MagByteIndex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_9Axis.Attitude);

            //比较值，应该使用Equals()方法比较是否相同
            bool r1 = GyrByteIndex.Equals(savedGyrByteIndex);
            bool r2 = AccByteIndex.Equals(savedAccByteIndex);
            bool r3 = MagByteIndex.Equals(savedMagByteIndex);
            return r1 && r2 && r3;
        }

        /// <summary>
        /// 当用户清数据之后，网上加载出来的世界坐标VL值的就变得不正确了。
        /// 他们是个相对量，非绝对量
        /// </summary>
        private void LoadIdentity()
        {
            try
            {
                // An empty default means nothing was saved, so the fusion object's defaults stay.
                // When present, the value is the three-number JSON array written by
                // SetIdentityAndSave.
                var accIdentityStr = PlayerPrefs.GetString("AccIdentity0", "");
                if (accIdentityStr.Length > 0)
                {
                    double[] doubles = JsonConvert.DeserializeObject<double[]>(accIdentityStr);
                    Vector<double> accIdentity = new Vector<double>(doubles);
                    // A stored vector with any NaN or infinite component is ignored, and the
                    // existing identity is kept.
                    if (!double.IsNaN(accIdentity.x) && !double.IsInfinity(accIdentity.x) &&
                        !double.IsNaN(accIdentity.y) && !double.IsInfinity(accIdentity.y) &&
                        !double.IsNaN(accIdentity.z) && !double.IsInfinity(accIdentity.z))
                    {
                        _9Axis.AccIdentity = accIdentity;
                    }
                }

                var magIdentityStr = PlayerPrefs.GetString("MagIdentity0", "");
                if (magIdentityStr.Length > 0)
                {
                    double[] doubles = JsonConvert.DeserializeObject<double[]>(magIdentityStr);
                    Vector<double> magIdentity = new Vector<double>(doubles);
                    if (!double.IsNaN(magIdentity.x) && !double.IsInfinity(magIdentity.x) &&
                        !double.IsNaN(magIdentity.y) && !double.IsInfinity(magIdentity.y) &&
                        !double.IsNaN(magIdentity.z) && !double.IsInfinity(magIdentity.z))
                    {
                        _9Axis.MagIdentity = magIdentity;
                    }

                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }

        private void SetIdentityAndSave()
        {
            // SetIdentity runs first, so the values saved are the ones it just computed. They are
            // stored locally, not in the server record, and LoadIdentity reapplies them on the
            // next Init.
            _9Axis.SetIdentity();
            var accIdentity = _9Axis.AccIdentity;
            var magIdentity = _9Axis.MagIdentity;
            PlayerPrefs.SetString("AccIdentity0", JsonConvert.SerializeObject(new double[] { accIdentity.x, accIdentity.y, accIdentity.z }));
            PlayerPrefs.SetString("MagIdentity0", JsonConvert.SerializeObject(new double[] { magIdentity.x, magIdentity.y, magIdentity.z }));
        }
    }
}
