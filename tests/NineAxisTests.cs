using System;
using BelraLio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs;
using UnityEngine;
using Xunit;

namespace BelraLio.Tests
{
    public class NineAxisTests : EngineTest
    {
        const string Mac = "{AA:BB:CC:DD:EE:01}";
        /// <summary>
        /// The key embeds the same braced string the bow sends as ASCII, so a record is only found
        /// after that string has arrived.
        /// </summary>
        const string RecordKey = "CalibrateDataStorage_" + Mac + "_1.0.0";
        /// <summary>
        /// Fed as a constant gyroscope rate while the pose is held, so without gyro calibration the
        /// fusion drifts away from Pose.
        /// </summary>
        static readonly Vector3 Bias = new Vector3(3, 10, -2);
        static readonly Quaternion Pose = Quaternion.Euler(-20, 50, 10);

        /// <summary>
        /// The last rotation the facade reported; AimError reads it after letting frames settle.
        /// </summary>
        Quaternion reported = Quaternion.identity;
        /// <summary>
        /// The millisecond stamp of the last packet; Feed and Distorted add 10 before encoding, so
        /// the first packet of a test carries 10.
        /// </summary>
        int time;

        (ValsaNiaHelper helper, SimulatedBleDevice bow) Bow()
        {
            var (helper, bow) = ConnectBow();
            // Local mode is set on every connection because the calibration tests read, edit and
            // compare the stored record through PlayerPrefs.
            helper.calibrateDataStorageMode = CalibrateDataStorageMode.Local;
            helper.OnRotationUpdate += r => reported = r;
            return (helper, bow);
        }

        void Send(SimulatedBleDevice bow, byte[] packet)
        {
            bow.Send(packet);
            // One frame per packet lets the facade handle each packet before the next arrives,
            // keeping timestamps and frames in step.
            EngineStandIn.RunFrame();
        }

        void Feed(SimulatedBleDevice bow, int count, Quaternion pose, Vector3 gyr = default, Vector3 accBias = default)
        {
            for (int i = 0; i < count; i++)
                Send(bow, NineAxisPacket.Encode(pose, gyr, time += 10, accBias));
        }

        /// <summary>A packet whose magnetometer reads the field of magPose on an offset, stretched ellipsoid.</summary>
        byte[] Distorted(Quaternion pose, Quaternion magPose, Vector3 gyr = default)
        {
            // Accelerometer and gyroscope come from pose; only the magnetometer bytes are
            // overwritten below.
            var packet = NineAxisPacket.Encode(pose, gyr, time += 10);
            // Rotating the world field by the inverse of magPose gives the field as the device
            // would sense it in that orientation.
            var m = Quaternion.Inverse(magPose) * NineAxisPacket.MagneticField;
            // Each axis is scaled by 1.2, 1 and 0.85 and offset by (500, -400, 300), so a raw x of
            // 100 becomes 620.
            m = new Vector3(m.x * 1.2f + 500, m.y - 400, m.z * 0.85f + 300);
            int offset = 19;
            // Axes are written as big-endian shorts in the order -z, y, x, filling bytes 19 to 24.
            foreach (var v in new[] { -m.z, m.y, m.x })
            {
                var s = (short)Math.Round(v);
                packet[offset++] = (byte)(s >> 8);
                packet[offset++] = (byte)s;
            }
            return packet;
        }

        /// <summary>Lets the reported rotation settle, then gives its forward's angle from the pose's.</summary>
        float AimError(Quaternion pose)
        {
            // Sixty frames with no new packet give the reported rotation time to converge before
            // it is measured.
            EngineStandIn.RunFrames(60);
            return Vector3.Angle(reported * Vector3.forward, pose * Vector3.forward);
        }

        void CalibrateGyr(ValsaNiaHelper helper, SimulatedBleDevice bow, Func<byte[]> packet)
        {
            helper.StartGyrCalibration();
            // The loop sends 2001 packets, one more than the 2000 at which the gyro progress
            // reaches 1.
            for (int i = 0; i <= 2000; i++)
                Send(bow, packet());
        }

        void TurnMagThroughDirections(SimulatedBleDevice bow, int count)
        {
            // The fixed seed makes the same spread of magnetometer directions every run, while the
            // other sensors keep showing Pose.
            var rng = new System.Random(7);
            for (int i = 0; i < count; i++)
                Send(bow, Distorted(Pose, Quaternion.Euler(rng.Next(360), rng.Next(360), rng.Next(360))));
        }

        [Fact]
        public void ReportsAHeldPoseAndFollowsTheGyroscopeWhenTurned()
        {
            var (_, bow) = Bow();
            // A single packet is enough for the reported aim to match a held pose.
            Feed(bow, 1, Pose);
            Assert.True(AimError(Pose) < 1);

            var axis = new Vector3(0.3f, 1, 0.2f).normalized;
            var pose = Pose;
            for (int i = 1; i <= 100; i++)
            {
                // 0.9 degrees every 10 ms is 90 degrees per second, the rate passed as the
                // gyroscope reading, so 100 packets turn a full 90 degrees.
                pose = Pose * Quaternion.AngleAxis(0.9f * i, axis);
                Feed(bow, 1, pose, axis * 90);
            }
            Assert.True(Vector3.Angle(Pose * Vector3.forward, pose * Vector3.forward) > 60);
            Assert.True(AimError(pose) < 2);
        }

        [Fact]
        public void APacketThatMakesTheFusionNonFiniteKeepsTheLastGoodRotation()
        {
            var (_, bow) = Bow();
            Feed(bow, 100, Pose);
            var zeroAcc = NineAxisPacket.Encode(Pose, Vector3.zero, time += 10);
            // Zeroes six bytes from offset 7, the accelerometer reading, the packet the test name
            // says drives the fusion non-finite.
            Array.Clear(zeroAcc, 7, 6);
            Send(bow, zeroAcc);
            Assert.True(AimError(Pose) < 1);

            var turned = Pose;
            for (int i = 1; i <= 50; i++)
                Feed(bow, 1, turned = Pose * Quaternion.AngleAxis(1.2f * i, Vector3.up), Vector3.up * 120);
            Assert.True(AimError(turned) < 2);
        }

        [Fact]
        public void ResetAimMakesThePoseTheIdentityForThisAndLaterFacades()
        {
            var (helper, bow) = Bow();
            Feed(bow, 100, Pose);
            helper.ResetAim();
            // ResetAim takes effect at once, before any further packet arrives.
            Assert.True(Vector3.Angle(reported * Vector3.forward, Vector3.forward) < 0.5f);
            Feed(bow, 50, Pose);
            Assert.True(AimError(Quaternion.identity) < 1);
            var acc = JsonConvert.DeserializeObject<double[]>(PlayerPrefs.GetString("AccIdentity0", ""));
            // The stored accelerometer identity is gravity seen in the device frame at the reset
            // pose.
            var expected = Quaternion.Inverse(Pose) * new Vector3(0, -1, 0);
            Assert.True(Vector3.Angle(new Vector3((float)acc[0], (float)acc[1], (float)acc[2]), expected) < 0.5f);
            Assert.NotEqual("", PlayerPrefs.GetString("MagIdentity0", ""));

            UnityEngine.Object.Destroy(helper.gameObject);
            SimulatedBleDevice.ClearNearby();
            // A fresh facade reads the stored identities, so Pose turned by 40 degrees is reported
            // as just that turn.
            var (_, bow2) = Bow();
            var turn = Quaternion.Euler(0, 40, 0);
            Feed(bow2, 1, Pose * turn);
            Assert.True(AimError(turn) < 1);
        }

        [Fact]
        public void GyrCalibrationRunsTo2000PacketsThenStopsAndRemovesTheBias()
        {
            var (helper, bow) = Bow();
            Feed(bow, 300, Pose, Bias);
            // 300 packets, or 3 s, of uncorrected bias pull the aim more than 5 degrees off.
            Assert.True(AimError(Pose) > 5);

            helper.StartGyrCalibration();
            Assert.True(helper.IsGyrCalibrating());
            Feed(bow, 1000, Pose, Bias);
            // Progress counts packets against 2000: 1000 packets gives 0.5.
            Assert.Equal(0.5f, helper.GetGyrProgress());
            Feed(bow, 1000, Pose, Bias);
            Assert.Equal(1f, helper.GetGyrProgress());
            // Packets past the 2000th leave the calibration finished and its progress at 1.
            Feed(bow, 300, Pose, Bias);
            Assert.False(helper.IsGyrCalibrating());
            Assert.True(helper.IsGyrCompleted());
            Assert.Equal(1f, helper.GetGyrProgress());
            Assert.True(AimError(Pose) < 1);
        }

        [Fact]
        public void MagCalibrationCompletesOnlyAfterManyDirectionsAndSavesOnce()
        {
            var (helper, bow) = Bow();
            Send(bow, System.Text.Encoding.ASCII.GetBytes(Mac));
            // Gyro calibration alone must not write the record.
            CalibrateGyr(helper, bow, () => NineAxisPacket.Encode(Pose, Vector3.zero, time += 10));
            Assert.Equal("", PlayerPrefs.GetString(RecordKey, ""));

            helper.StartMagCalibration();
            var rng = new System.Random(3);
            for (int i = 0; i < 500; i++)
                Send(bow, Distorted(Pose, Pose * Quaternion.Euler(rng.Next(-3, 4), rng.Next(-3, 4), 0)));
            Assert.False(helper.IsMagCompleted());

            TurnMagThroughDirections(bow, 200);
            Assert.True(helper.IsMagCompleted());
            Assert.NotEqual("", PlayerPrefs.GetString(RecordKey, ""));
            // Overwriting the record and sending more directions shows a completed calibration
            // does not write it again.
            PlayerPrefs.SetString(RecordKey, "saved before");
            TurnMagThroughDirections(bow, 50);
            Assert.Equal("saved before", PlayerPrefs.GetString(RecordKey, ""));
        }

        [Fact]
        public void ReadingsThatDoNotSpanThreeDimensionsNeverCompleteMagCalibration()
        {
            var (helper, bow) = Bow();
            helper.StartMagCalibration();
            var rng = new System.Random(5);
            for (int i = 0; i < 600; i++)
                Send(bow, Distorted(Pose, Quaternion.AngleAxis(3 * i, Vector3.forward) * Quaternion.AngleAxis(rng.Next(-20, 21), Vector3.right)));
            Assert.False(helper.IsMagCompleted());
        }

        [Theory]
        [InlineData(false, null)]
        [InlineData(true, null)]
        [InlineData(false, "ByteReverseMS")]
        public void TheNextConnectionRestoresTheRecordUnlessItsByteIndicesDiffer(bool otherByteIndices, string missingKey)
        {
            var (helper, bow) = Bow();
            Send(bow, System.Text.Encoding.ASCII.GetBytes(Mac));
            helper.StartMagCalibration();
            TurnMagThroughDirections(bow, 200);
            // Gyro calibration runs on packets that also carry the distorted magnetometer and the
            // bias, so both corrections end up in the record.
            CalibrateGyr(helper, bow, () => Distorted(Pose, Pose, Bias));
            var record = PlayerPrefs.GetString(RecordKey, "");
            Assert.NotEqual("", record);
            if (otherByteIndices)
            {
                var json = JObject.Parse(record);
                // Byte indices different from the current device's make the next connection reject
                // the record.
                json["GyrByteIndex"] = new JArray(1, 2, 3);
                PlayerPrefs.SetString(RecordKey, json.ToString());
            }
            if (missingKey != null)
            {
                // A record without one of the member names reads that member as its default.
                var json = JObject.Parse(record);
                json.Remove(missingKey);
                PlayerPrefs.SetString(RecordKey, json.ToString());
            }

            UnityEngine.Object.Destroy(helper.gameObject);
            SimulatedBleDevice.ClearNearby();
            var (helper2, bow2) = Bow();
            // Nothing is restored until the MAC string arrives.
            Assert.False(helper2.IsGyrCompleted() || helper2.IsMagCompleted());
            Send(bow2, System.Text.Encoding.ASCII.GetBytes(Mac));
            Assert.Equal(!otherByteIndices, helper2.IsGyrCompleted());
            Assert.Equal(!otherByteIndices, helper2.IsMagCompleted());
            if (otherByteIndices)
                return;
            var pose = Quaternion.Euler(15, -70, 0);
            for (int i = 0; i < 200; i++)
                Send(bow2, Distorted(pose, pose, Bias));
            Assert.True(AimError(pose) < 1.5f);
        }

        [Fact]
        public void RecordJsonKeepsNullArrayElementsAndReadsAMissingKeyAsItsDefault()
        {
            var sdk = new AttitudeJson_SDK();
            var older = new AttitudeJson();
            // Both serializers must write null array elements as null rather than dropping them.
            Assert.Equal("[true,null]", sdk.Stringify(new bool?[] { true, null }));
            Assert.Equal("[true,null]", older.Stringify(new bool?[] { true, null }));
            Assert.Equal(new o0.IMU.ByteToShorts[] { null }, sdk.Parse<o0.IMU.ByteToShorts[]>("[null]"));
            Assert.Equal(new o0.IMU.ByteToShorts[] { null }, older.Parse<o0.IMU.ByteToShorts[]>("[null]"));
            Assert.Equal(3, older.Parse<o0.IMU.ByteToShort>("{\"MinCount\":3,\"Short\":null}").MinCount);
        }

        [Fact]
        public void AnAccelerometerSpikeJustAfterAShotBarelyMovesTheAimUntilTheShakeWindowEnds()
        {
            var (_, bow) = Bow();
            var down = new Vector3(0, -1, 0);
            // Added to the accelerometer, this offset makes gravity look tilted 30 degrees about
            // forward, expressed in the device frame.
            var spike = Quaternion.Inverse(Pose) * (Quaternion.AngleAxis(30, Vector3.forward) * down - down);
            Feed(bow, 200, Pose);

            // The last byte is the sum of the four before it, here 102.
            bow.Send(0x5B, 1, 5, 5, (byte)(0x5B + 1 + 5 + 5));
            EngineStandIn.RunFrame();
            Feed(bow, 10, Pose, default, spike);
            var afterShot = AimError(Pose);
            // 90 packets, 900 ms, without the spike let the window after the shot end.
            Feed(bow, 90, Pose);
            Feed(bow, 10, Pose, default, spike);
            var afterWindow = AimError(Pose);

            Assert.True(afterWindow > 1);
            // Right after the shot the same spike must move the aim less than a tenth as much.
            Assert.True(afterShot < afterWindow / 10);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(3600000 - 1005)]
        public void APoseJumpTheGyroscopeMissedIsPulledInOverAboutASecond(int startMs)
        {
            // With the second case the first 100 packets end at 3599995 ms, so the jump's packets
            // straddle 3600000.
            time = startMs;
            var (_, bow) = Bow();
            Feed(bow, 100, Pose);
            var jumped = Pose * Quaternion.Euler(0, 30, 0);
            Feed(bow, 10, jumped);
            // After 100 ms most of the 30-degree jump is still missing; 500 more packets, 5 s,
            // close it to under a degree.
            Assert.True(AimError(jumped) > 20);
            Feed(bow, 500, jumped);
            Assert.True(AimError(jumped) < 1);
        }

        [Theory]
        [InlineData("AccIdentity0", "[NaN,-1,0]")]
        [InlineData("MagIdentity0", "[0,Infinity,0]")]
        public void ANonFiniteStoredIdentityIsIgnored(string key, string json)
        {
            // The bad identity is stored before connecting, so the facade meets it when it starts.
            PlayerPrefs.SetString(key, json);
            var (_, bow) = Bow();
            Feed(bow, 5, Pose);
            Assert.True(AimError(Pose) < 1);
        }

        [Fact]
        public void StoppingGyrCalibrationKeepsItsProgressAndRestartingBeginsANewMean()
        {
            var (helper, bow) = Bow();
            helper.StartGyrCalibration();
            Feed(bow, 500, Pose, Bias);
            helper.StopGyrCalibration();
            Feed(bow, 100, Pose, Bias);
            // 500 of 2000 packets gives 0.25, and packets after the stop do not add to it.
            Assert.Equal(0.25f, helper.GetGyrProgress());
            Assert.False(helper.IsGyrCompleted());
            helper.StartGyrCalibration();
            Assert.Equal(0f, helper.GetGyrProgress());
        }

        [Fact]
        public void AMacWithNoStoredRecordLeavesTheFusionRunning()
        {
            var (helper, bow) = Bow();
            Send(bow, System.Text.Encoding.ASCII.GetBytes(Mac));
            Feed(bow, 5, Pose);
            Assert.True(AimError(Pose) < 1);
            Assert.False(helper.IsGyrCompleted() || helper.IsMagCompleted());
        }

        [Fact]
        public void ResetAimBeforeAnyPacketStoresNoIdentity()
        {
            var (helper, bow) = Bow();
            // With no packet yet there is no gravity reading to store.
            helper.ResetAim();
            Assert.Equal("", PlayerPrefs.GetString("AccIdentity0", ""));
            Feed(bow, 5, Pose);
            Assert.True(AimError(Pose) < 1);
        }
    }
}
