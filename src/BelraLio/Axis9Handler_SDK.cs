/*
 * Turns raw nine-axis sensor packets into a rotation for the aim handler, and manages the gyro and
 * magnetometer calibration state held inside the wrapped processor. Init builds the processor from
 * the three public byte-index vectors and restores stored identity vectors. Each Update slices the
 * packet, feeds the processor and pushes the resulting quaternion. It also watches for calibration
 * finishing, so the whole attitude can be serialized and uploaded with the device's MAC address.
 * ResumeCalibrateRecord goes the other way: it replaces the attitude with a server record and
 * discards it when its stored byte indexes differ from the current ones.
 */
using Newtonsoft.Json;
using o0.Bow;
using o0.Geometry;
using o0.IMU;
using System;
using System.Reflection;
using UnityEngine;
using Quaternion = o0.Geometry.Quaternion;

namespace BelraLio
{
    public class Axis9Handler_SDK : AxisBaseHandler_SDK
    {
        /// <summary>
        /// Created in Init, and every other member dereferences it, so Init must run first.
        /// </summary>
        private o09AxisAfterPririVioFromDll_SDK _9Axis;
        private AttitudeJson_SDK attitudeJson = new AttitudeJson_SDK();
        /// <summary>
        /// Magnetometer completion seen on the previous check, so an upload fires only on the
        /// false-to-true edge and not on every packet after completion.
        /// </summary>
        private bool _magCompleted;

        /// <summary>
        /// These vectors are read only when Init constructs the processor and when IsAxisRight
        /// compares them with a restored record, so any change must be made before Init.
        /// </summary>
        public Vector<int> GyrByteIndex = new Vector<int>(-3, -2, -1);
        public Vector<int> AccByteIndex = new Vector<int>(-3, -2, -1);
        public Vector<int> MagByteIndex = new Vector<int>(3, 2, -1);

        public Axis9Handler_SDK(AimHandler_SDK aimHandler) : base(aimHandler)
        {
        }

        public override void Init()
        {
            _9Axis = new o09AxisAfterPririVioFromDll_SDK(GyrByteIndex, AccByteIndex, MagByteIndex);
            LoadIdentity();
        }

        public override void Update(byte[] bytes)
        {
            // Checked before this packet is processed, so it acts on the sample count reached by
            // earlier packets.
            UpdateCheckGyrCompleted();
            Quaternion qua = Quaternion.Identity;
            try
            {
                lock (_9Axis)
                {
                    // Runs under a lock on the processor object. It slices the fixed six-byte
                    // ranges 13–18, 7–12 and 19–24 plus the single bytes 1–4, so the packet must
                    // hold at least 25 bytes; a shorter one throws into the catch below.
                    qua = _9Axis.Update(
                        new byte[] { bytes[13], bytes[14], bytes[15], bytes[16], bytes[17], bytes[18] },
                        new byte[] {  bytes[7],  bytes[8],  bytes[9], bytes[10], bytes[11],  bytes[12] },
                        new byte[] { bytes[19], bytes[20], bytes[21], bytes[22], bytes[23], bytes[24] },
                        bytes[1], bytes[2], bytes[3], bytes[4]);
                }
                // Skipped when Update threw, so a bad packet keeps the last rotation.
                m_aimHandler.SetNewRotation(qua);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }

            // Sits outside the try, so completion is still detected when the packet failed.
            UpdateCheckMagCompleted();
        }

        private void UpdateCheckGyrCompleted()
        {
            // Stopping the run clears GyrCalibrate, so this fires once per calibration run; the
            // save still uploads nothing unless the magnetometer is complete too.
            if (_9Axis.Attitude.GyrCalibrate && GetGyrProgress() >= 1)
            {
                StopGyrCalibration();
                SaveCalibrateRecord();
            }
        }
        private void UpdateCheckMagCompleted()
        {
            bool newCompleted = IsMagCompleted();
            // A record that was held back when the gyro finished is uploaded here, once the
            // magnetometer also completes.
            if (newCompleted && _magCompleted == false)
                SaveCalibrateRecord();
            _magCompleted = newCompleted;
        }
        /// <summary>
        /// Resyncs the edge flag with a restored calibrater, so the next Update does not treat the
        /// loaded completion as new and upload the record straight back.
        /// </summary>
        private void CorrectMagCompleted()
        {
            _magCompleted = IsMagCompleted();
        }

        public override void DoIdentity()
        {
            // With no processed sample there is no last state to read, so the identity is left
            // untouched.
            if (_9Axis.States.Count == 0)
                return;
            SetIdentityAndSave();
            m_aimHandler.SetNewRotation(_9Axis.getLastState().Qua);
        }

        public override void NotifyAxisOnShot()
        {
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
            // Fraction of 2000 gyro samples: 500 samples give 0.25. The value passes 1 once more
            // samples arrive, which is why callers test >= 1.
            return (float)_9Axis.Attitude.GyrCalibrater.Count / 2000;
        }

        public override bool IsGyrCompleted()
        {
            return _9Axis.Attitude.GyrCalibrater.Count >= 2000;
        }

        public override void StartMagCalibration()
        {
            // Replaces the calibrater, dropping any previous magnetometer calibration;
            // IsMagCompleted reads this new object's Complete flag.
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
                ValsaNiaLogger.Log(this, "开始序列化九轴数据");
                // Serializes the whole attitude, both calibraters included, before the
                // completeness checks, so the length and stats are logged even when nothing is
                // uploaded.
                string json = attitudeJson.Stringify(_9Axis.Attitude);
                if (!string.IsNullOrEmpty(json))
                {
                    ValsaNiaLogger.Log(this, $"九轴数据序列化完成(长度{json.Length})\n" +
                        $"GyrMeanLen:{_9Axis.Attitude.GyrCalibrater.Mean.Length}\n" +
                        $"MagVariance:{_9Axis.Attitude.MagCalibrater.Variance}");

                    // Upload needs both calibrations finished; if either one is missing, the
                    // method warns and returns.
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

                    // A missing MAC address also ends without upload, since it is passed with the
                    // record to the network call.
                    string macAddress = m_aimHandler.valsaNiaHelper.bluetoothAim.macAddress;
                    if (macAddress == null)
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
                // A null record throws here and lands in the catch, leaving the current attitude
                // as it was.
                ValsaNiaLogger.Log(this, $"成功加载服务端的九轴数据(长度{record.Length})");
                _9Axis.Attitude = attitudeJson.Parse<_9AxisPreProcessor>(record);
                ValsaNiaLogger.Log(this, $"九轴数据恢复成功" +
                    $"\nGyrMeanLen:{_9Axis.Attitude.GyrCalibrater.Mean.Length}" +
                    $"\nMagVariance:{_9Axis.Attitude.MagCalibrater.Variance}");
                // A record taken with different byte indexes is replaced by a fresh, uncalibrated
                // preprocessor built from the current ones.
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
            
            // Runs after success, reset or failure alike.
            CorrectMagCompleted();
        }
        private bool IsAxisRight()
        {
            var obj = _9Axis.Attitude;
            Type type = obj.GetType();
            // Reads the non-public index fields of the restored object by reflection. If a field
            // is absent, GetField returns null and this line throws, which ResumeCalibrateRecord
            // catches.
            var savedGyrByteIndex = type.GetField("GyrByteIndex", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(obj);
            var savedAccByteIndex = type.GetField("AccByteIndex", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(obj);
            var savedMagByteIndex = type.GetField("MagByteIndex", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(obj);
            bool right1 = GyrByteIndex.Equals(savedGyrByteIndex);
            bool right2 = AccByteIndex.Equals(savedAccByteIndex);
            bool right3 = MagByteIndex.Equals(savedMagByteIndex);
            return right1 & right2 & right3;
        }

        private void LoadIdentity()
        {
            // One try covers both blocks, so an exception in the Acc block also skips the Mag
            // block.
            try
            {
                { 
                    // A missing key yields the default and the block is skipped; otherwise the
                    // text is the three-number array written by SetIdentityAndSave.
                    string json = PlayerPrefs.GetString("AccIdentity0", "");
                    if (json.Length > 0) 
                    { 
                        var array = JsonConvert.DeserializeObject<double[]>(json);
                        var vector = new Vector<double>(array);
                        // Any NaN or infinite component rejects the whole vector, so the processor
                        // keeps its current identity.
                        if (!double.IsNaN(vector.x) && !double.IsInfinity(vector.x) &&
                            !double.IsNaN(vector.y) && !double.IsInfinity(vector.y) &&
                            !double.IsNaN(vector.z) && !double.IsInfinity(vector.z))
                        { 
                            _9Axis.AccIdentity = vector;
                        }
                    }
                }
                {
                    string json = PlayerPrefs.GetString("MagIdentity0", "");
                    if (json.Length > 0)
                    {
                        var array = JsonConvert.DeserializeObject<double[]>(json);
                        var vector = new Vector<double>(array);
                        if (!double.IsNaN(vector.x) && !double.IsInfinity(vector.x) &&
                            !double.IsNaN(vector.y) && !double.IsInfinity(vector.y) &&
                            !double.IsNaN(vector.z) && !double.IsInfinity(vector.z))
                        {
                            _9Axis.MagIdentity = vector;
                        }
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
            // Writes the same keys LoadIdentity reads, so the identity taken now is restored on
            // the next Init.
            _9Axis.SetIdentity();
            var accIdentity = _9Axis.AccIdentity;
            var magIdentity = _9Axis.MagIdentity;
            PlayerPrefs.SetString("AccIdentity0", JsonConvert.SerializeObject(new double[] { accIdentity.x, accIdentity.y, accIdentity.z }));
            PlayerPrefs.SetString("MagIdentity0", JsonConvert.SerializeObject(new double[] { magIdentity.x, magIdentity.y, magIdentity.z }));
        }
    }
}
