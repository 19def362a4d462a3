using System;
using System.Collections.Generic;
using System.Linq;
using BelraLio;
using Stubs;
using UnityEngine;
using Xunit;

namespace BelraLio.Tests
{
    public class DeviceDataTests : EngineTest
    {
        /// <summary>
        /// Returns only the writes made after the mark, so the writes that connecting already
        /// produced stay out of the comparison.
        /// </summary>
        private static List<SimulatedBleDevice.DeviceWrite> WritesFrom(SimulatedBleDevice bow, int mark)
        {
            return bow.WritesSnapshot().Skip(mark).ToList();
        }

        /// <summary>
        /// The checksum is the byte sum of the first four bytes. For id 7 that is 91 + 7 + 5 + 5 =
        /// 108, and the wrong variant sends 109 instead.
        /// </summary>
        private static byte[] Shot(byte id, bool rightChecksum)
        {
            byte sum = (byte)(0x5B + id + 5 + 5);
            return new byte[] { 0x5B, id, 5, 5, rightChecksum ? sum : (byte)(sum + 1) };
        }

        /// <summary>
        /// Builds a 20-byte packet framed by '{' and '}': millis big-endian in bytes 1–2 (only its
        /// low 16 bits survive, so 360 becomes 0x01, 0x68), accY in bytes 6–7, gyrY in bytes 12–13,
        /// byte 17 set to 1, and every other byte zero.
        /// </summary>
        private static byte[] Motion(int millis, short accY, short gyrY)
        {
            var packet = new byte[20];
            packet[0] = (byte)'{';
            packet[1] = (byte)(millis >> 8);
            packet[2] = (byte)millis;
            packet[6] = (byte)(accY >> 8);
            packet[7] = (byte)accY;
            packet[12] = (byte)(gyrY >> 8);
            packet[13] = (byte)gyrY;
            packet[17] = 1;
            packet[19] = (byte)'}';
            return packet;
        }

        /// <summary>
        /// Builds the answer a device would give: it runs bytes 1–4 of the request through
        /// AUTHOR_ImprovedDecrypt, puts them after 0x5A, and stores the checksum of the first five
        /// bytes at index 5.
        /// </summary>
        private static byte[] Answer(byte[] request)
        {
            var data = BluetoothDecryptor.AUTHOR_ImprovedDecrypt(request.Skip(1).Take(4).ToArray(), 4);
            var answer = new byte[] { 0x5A, data[0], data[1], data[2], data[3], 0 };
            answer[5] = BluetoothDecryptor.CheckSum(answer, 5);
            return answer;
        }

        [Fact]
        public void CommandsAreQueuedOnceInitedAndWrittenOnePerFifthOfASecondWithABatteryRequestEveryTenSeconds()
        {
            // The platform is set before any call. On the singleton, which is not yet connected,
            // starting a sensor returns false.
            Application.platform = RuntimePlatform.Android;
            Assert.False(ValsaNiaHelper.GetInstance().StartRotationSensor());
            var (helper, bow) = ConnectBow();
            int mark = bow.WritesSnapshot().Count;

            Assert.True(helper.StartRotationSensor());
            Assert.True(helper.StopRotationSensor());
            Assert.True(helper.StartShootingSensor());
            Assert.True(helper.StopShootingSensor());
            // The repeated StopShootingSensor is accepted, but the expected list holds only four
            // writes, so it adds no fifth one.
            Assert.True(helper.StopShootingSensor());
            // Two seconds leaves room for the four writes at roughly 0.2 s apart.
            EngineStandIn.RunFor(2f);

            var writes = WritesFrom(bow, mark);
            Assert.Equal(new[] { "3", "4", "w", "s" }, writes.Select(w => w.Text));
            // Each pair of neighbouring writes must be between 0.199 s and 0.25 s apart.
            for (int i = 1; i < writes.Count; i++)
            {
                Assert.InRange(writes[i].Time - writes[i - 1].Time, 0.199f, 0.25f);
            }

            mark = bow.WritesSnapshot().Count;
            // Over 19 seconds exactly two "b" requests are expected, spaced about ten seconds
            // apart.
            EngineStandIn.RunFor(19f);
            var batteryRequests = WritesFrom(bow, mark).Where(w => w.Text == "b").ToList();
            Assert.Equal(2, batteryRequests.Count);
            Assert.InRange(batteryRequests[1].Time - batteryRequests[0].Time, 9.9f, 10.1f);
        }

        [Fact]
        public void BatteryPacketSetsTheBatteryAndKeyPacketsFireTheKeyEvents()
        {
            var (helper, bow) = ConnectBow();
            int presses = 0, longPresses = 0;
            helper.OnFunctionKeyPress += () => presses++;
            helper.OnFunctionKeyLongPress += () => longPresses++;

            // A two-byte packet whose first byte, 85, is expected to become the battery level.
            bow.Send(85, 10);
            // A 0x31 key byte counts as one short press, and each 0x32 counts as one long press.
            bow.Send(0x66, 0x31);
            bow.Send(0x66, 0x32);
            bow.Send(0x66, 0x32);
            // A few frames are run so the received packets are handled before the counters are
            // read.
            EngineStandIn.RunFrames(3);

            Assert.Equal(85, helper.GetBattery());
            Assert.Equal(1, presses);
            Assert.Equal(2, longPresses);
        }

        [Fact]
        public void InfraredShotIsRepliedOnlyWithTheRightChecksumAndARepeatedShotIdFiresOnce()
        {
            var (helper, bow) = ConnectBow();
            int shots = 0;
            helper.OnShooting += s => shots++;
            int mark = bow.WritesSnapshot().Count;

            bow.Send(Shot(7, true));
            EngineStandIn.RunFrames(3);
            bow.Send(Shot(7, true));
            EngineStandIn.RunFrames(3);
            bow.Send(Shot(8, false));
            EngineStandIn.RunFrames(3);

            // The three packets must raise two OnShooting events in total, and only one "I" reply
            // may be written.
            Assert.Equal(2, shots);
            Assert.Equal(new[] { "I" }, WritesFrom(bow, mark).Select(w => w.Text));
        }

        [Fact]
        public void GunPacketsAreAnsweredAndReportStateWithTheReportedDeviceType()
        {
            var (helper, bow) = ConnectBow();
            var states = new List<(BluetoothDeviceType, BluetoothDeviceStatus)>();
            var infos = new List<(ConnectPlatform, BluetoothDeviceType)>();
            helper.OnBleDeviceState += (type, status) => states.Add((type, status));
            helper.OnDeviceAndSystemInfoEvent += (platform, type) => infos.Add((platform, type));
            int mark = bow.WritesSnapshot().Count;
            // The whole seven-byte challenge is passed to GetResponse to get the expected reply.
            var challenge = new byte[] { 0x5A, 0x12, 0x34, 0x56, 0x78, 0x1C, 0x5D };

            bow.Send(challenge);
            // The two state packets sent before the 0x5E info packet are reported with HOUYIPro.
            // The two sent after it carry PistolM9, the type that the info packet reported.
            bow.Send(0x5C, 0, 0x5D);
            bow.Send(0x60, 1, 0x5D);
            bow.Send(0x5E, 3, 2, 0x5D);
            bow.Send(0x5C, 1, 0x5D);
            bow.Send(0x60, 0, 0x5D);
            EngineStandIn.RunFrames(3);

            // Only the challenge may produce a write; the state and info packets are not answered.
            var reply = Assert.Single(WritesFrom(bow, mark));
            Assert.Equal(BluetoothDecryptor.GetResponse(challenge), reply.Data);
            Assert.Equal(new[] { (ConnectPlatform.PC, BluetoothDeviceType.PistolM9) }, infos);
            // By these expectations, 0x5C with 0 or 1 maps to separation or loading, and 0x60 with
            // 1 or 0 maps to chambered or empty.
            Assert.Equal(new[]
            {
                (BluetoothDeviceType.HOUYIPro, BluetoothDeviceStatus.MagazineSeparation),
                (BluetoothDeviceType.HOUYIPro, BluetoothDeviceStatus.Chambered),
                (BluetoothDeviceType.PistolM9, BluetoothDeviceStatus.MagazineLoading),
                (BluetoothDeviceType.PistolM9, BluetoothDeviceStatus.ChamberEmpty),
            }, states);
        }

        [Fact]
        public void SixAxisModeInitsWithItsOwnCommandsAndReadsItsBatteryPacket()
        {
            Application.platform = RuntimePlatform.Android;
            // The axis type is set on the singleton before connecting, so the link starts in
            // six-axis mode with the "M", "B", "B" sequence.
            ValsaNiaHelper.GetInstance().SetSensorAxisType(SensorAxisType.SixAxisSensor);
            var (helper, bow) = ConnectBow();
            Assert.Equal(new[] { "M", "B", "B" }, bow.WrittenTexts());

            // A JSON battery text padded with spaces and ended by a newline.
            bow.Send("{\"Bat\":64}         \n");
            // Waiting 10.5 seconds produces exactly one more "B" battery request.
            EngineStandIn.RunFor(10.5f);

            Assert.Equal(64, helper.GetBattery());
            Assert.Equal(new[] { "M", "B", "B", "B" }, bow.WrittenTexts());
        }

        [Fact]
        public void SixAxisMotionPacketsReportTheFusedRotationAndResetReturnsToTheStart()
        {
            Application.platform = RuntimePlatform.Android;
            ValsaNiaHelper.GetInstance().SetSensorAxisType(SensorAxisType.SixAxisSensor);
            var (helper, bow) = ConnectBow();
            var eulers = new List<Vector3>();
            helper.OnSixAxisRotationUpdate += e => eulers.Add(e);

            // The same Y gyro rate is sent in two packets 180 ms apart. The report for the second
            // packet must be within half a degree of a 90° turn about Y.
            bow.Send(Motion(0, -2048, 8192));
            bow.Send(Motion(180, -2048, 8192));
            EngineStandIn.RunFrames(3);
            // After the reset, a packet with no gyro rate must report close to identity, which
            // shows that the reset re-bases the orientation.
            helper.ResetSixAxisIdentity();
            bow.Send(Motion(360, -2048, 0));
            EngineStandIn.RunFrames(3);

            Assert.Equal(3, eulers.Count);
            Assert.True(Quaternion.Angle(Quaternion.Euler(eulers[1]), Quaternion.Euler(0, 90, 0)) < 0.5f, eulers[1].ToString());
            Assert.True(Quaternion.Angle(Quaternion.Euler(eulers[2]), Quaternion.identity) < 0.5f, eulers[2].ToString());
        }

        [Fact]
        public void AuthorizationAnswerToTheRequestIsAcceptedUntilCleared()
        {
            // Calling AUTHOR_Encryption first starts from a cleared authorization state; calling
            // it again later clears an accepted answer.
            BluetoothDecryptor.AUTHOR_Encryption();
            var request = BluetoothDecryptor.AUTHOR_SendReq(0x12345678);
            // The request is checked to start with 0x5A, end with 0x5D, and hold at index 5 the
            // checksum of its first five bytes.
            Assert.Equal(new byte[] { 0x5A, 0x5D }, new[] { request[0], request[6] });
            Assert.Equal(BluetoothDecryptor.CheckSum(request, 5), request[5]);

            BluetoothDecryptor.AUTHOR_Decrypt(Answer(request));
            Assert.True(BluetoothDecryptor.AUTHOR_IsDecrypt());

            BluetoothDecryptor.AUTHOR_Encryption();
            Assert.False(BluetoothDecryptor.AUTHOR_IsDecrypt());
        }

        [Theory]
        [InlineData(5)]
        [InlineData(1)]
        public void AuthorizationAnswerWithAWrongByteIsRefused(int index)
        {
            BluetoothDecryptor.AUTHOR_Encryption();
            var answer = Answer(BluetoothDecryptor.AUTHOR_SendReq(0x12345678));
            // Index 5 corrupts only the checksum. For index 1 the checksum is recomputed, so only
            // the data byte is wrong.
            answer[index]++;
            if (index != 5)
            {
                answer[5] = BluetoothDecryptor.CheckSum(answer, 5);
            }

            BluetoothDecryptor.AUTHOR_Decrypt(answer);

            Assert.False(BluetoothDecryptor.AUTHOR_IsDecrypt());
        }

        [Fact]
        public void AuthorizationAnswerToAnEarlierRequestIsRefusedAfterANewRequest()
        {
            BluetoothDecryptor.AUTHOR_Encryption();
            var earlier = Answer(BluetoothDecryptor.AUTHOR_SendReq(0x12345678));
            // A second request replaces the pending one, so an answer to the first request no
            // longer matches.
            BluetoothDecryptor.AUTHOR_SendReq(0x0BADCAFE);

            BluetoothDecryptor.AUTHOR_Decrypt(earlier);

            Assert.False(BluetoothDecryptor.AUTHOR_IsDecrypt());
        }

        [Fact]
        public void QueuedCommandWaitsAFifthOfASecondAfterADirectReply()
        {
            var (helper, bow) = ConnectBow();
            int mark = bow.WritesSnapshot().Count;

            helper.StartRotationSensor();
            // The shot reply "I" is written at once, ahead of the queued "3", which must then wait
            // at least 0.199 s.
            bow.Send(Shot(1, true));
            EngineStandIn.RunFor(1f);

            var writes = WritesFrom(bow, mark);
            Assert.Equal(new[] { "I", "3" }, writes.Select(w => w.Text));
            Assert.True(writes[1].Time - writes[0].Time >= 0.199f);
        }

        [Fact]
        public void CommandsQueuedBeforeADisconnectAreNotSentOnTheNextLink()
        {
            var (helper, bow) = ConnectBow();
            helper.StartRotationSensor();
            helper.StartShootingSensor();
            helper.Disconnect();
            // After Disconnect, commands are refused.
            Assert.False(helper.StopRotationSensor());
            int mark = bow.WritesSnapshot().Count;

            // Reconnecting must write only the new link's start-up sequence; the "3" and "w"
            // queued earlier never appear.
            helper.Connect("u", 1);
            Assert.True(EngineStandIn.RunUntil(() => helper.IsBluetoothModuleInited(), 10f));
            EngineStandIn.RunFor(1f);

            Assert.Equal(new[] { "M", "V", "I", "b", "b", "1" }, WritesFrom(bow, mark).Select(w => w.Text));
        }

        [Fact]
        public void DisconnectDropsTheBatteryReading()
        {
            var (helper, bow) = ConnectBow();
            bow.Send(85, 10);
            EngineStandIn.RunFrames(3);
            Assert.Equal(85, helper.GetBattery());

            helper.Disconnect();

            // Disconnecting resets the reading to 0 without any new packet.
            Assert.Equal(0, helper.GetBattery());
        }

        [Theory]
        [InlineData(0x5C, 2)]
        [InlineData(0x60, 2)]
        public void GunStatePacketWithAnUnknownValueRaisesNoEvent(byte kind, byte value)
        {
            var (helper, bow) = ConnectBow();
            int states = 0;
            helper.OnBleDeviceState += (type, status) => states++;

            // Value 2 is neither of the values mapped in the gun-packet test.
            bow.Send(kind, value, 0x5D);
            EngineStandIn.RunFrames(3);

            Assert.Equal(0, states);
        }

        [Fact]
        public void DeviceInfoWithAnUnknownCodeKeepsTheEarlierTypeAndPlatform()
        {
            var (helper, bow) = ConnectBow();
            var infos = new List<(ConnectPlatform, BluetoothDeviceType)>();
            helper.OnDeviceAndSystemInfoEvent += (platform, type) => infos.Add((platform, type));

            bow.Send(0x5E, 6, 3, 0x5D);
            // An unknown code still raises the info event, but it repeats the VR and RifleM416
            // values reported before.
            bow.Send(0x5E, 9, 9, 0x5D);
            EngineStandIn.RunFrames(3);

            Assert.Equal(new[]
            {
                (ConnectPlatform.VR, BluetoothDeviceType.RifleM416),
                (ConnectPlatform.VR, BluetoothDeviceType.RifleM416),
            }, infos);
        }
    }
}
