using System.Collections.Generic;
using System.Linq;
using BelraLio;
using Stubs;
using Stubs.Android;
using UnityEngine;
using UnityEngine.Android;
using Xunit;

namespace BelraLio.Tests
{
    public class BluetoothTests : EngineTest
    {
        /// <summary>
        /// The exact text writes a bow receives after connecting in the default sensor mode. Tests
        /// compare whole write lists against this, so any extra queued command shows up as a
        /// mismatch.
        /// </summary>
        private static readonly string[] InitCommands = { "M", "V", "I", "b", "b", "1" };
        /// <summary>
        /// Shared by every test in the class and only ever incremented, so addresses never repeat
        /// within a run.
        /// </summary>
        private static int addressCount;

        /// <summary>
        /// Records what the facade raises from the moment of construction. Anything raised before a
        /// test creates it is not captured.
        /// </summary>
        private sealed class Events
        {
            public readonly List<string> Statuses = new List<string>();
            public readonly List<BluetoothError> Errors = new List<BluetoothError>();

            public Events(ValsaNiaHelper helper)
            {
                // Each transition is stored as "from>to", so a full connect reads
                // "None>Connecting" then "Connecting>Connected".
                helper.OnBluetoothStatusChanged += (from, to) => Statuses.Add(from + ">" + to);
                helper.OnBluetoothError += (error, message) => Errors.Add(error);
            }
        }

        // Each link in this file uses an address no earlier test linked to.
        private static string NextAddress()
        {
            // The counter is formatted as two hex digits, so the first call gives
            // "AA:BB:CC:DD:E6:01" and the tenth gives "...:E6:0A".
            return "AA:BB:CC:DD:E6:" + (++addressCount).ToString("X2");
        }

        private static ValsaNiaHelper Facade(RuntimePlatform platform, int sdk = 31)
        {
            Application.platform = platform;
            BuildVersion.SDK_INT = sdk;
            return ValsaNiaHelper.GetInstance();
        }

        /// <summary>
        /// Gives up after ten simulated seconds and returns false, which lets the assertion fail
        /// instead of hanging.
        /// </summary>
        private static bool RunUntilInited(ValsaNiaHelper helper)
        {
            return EngineStandIn.RunUntil(() => helper.IsBluetoothModuleInited(), 10f);
        }

        /// <summary>
        /// SDK 31 and above must ask for the scan permission and SDK 23 for the classic one. The
        /// non-Android platforms must ask for nothing at all.
        /// </summary>
        [Theory]
        [InlineData(RuntimePlatform.Android, 31, "android.permission.BLUETOOTH_SCAN")]
        [InlineData(RuntimePlatform.Android, 23, "android.permission.BLUETOOTH")]
        [InlineData(RuntimePlatform.IPhonePlayer, 31, null)]
        [InlineData(RuntimePlatform.WindowsPlayer, 31, null)]
        public void ConnectByNameSendsTheInitCommandsThenReportsTheModuleInited(RuntimePlatform platform, int sdk, string askedPermission)
        {
            var helper = Facade(platform, sdk);
            var bow = new SimulatedBleDevice("HOUYI Pro", NextAddress()).PutNearby();
            var events = new Events(helper);
            int writesWhenInited = -1;
            // Captures how many writes the bow had received at the moment the inited event fired.
            // This proves the event waits until all six init commands are out.
            helper.OnBluetoothModuleInited += () => writesWhenInited = bow.WritesSnapshot().Count;

            helper.Connect("u", 1);

            Assert.True(RunUntilInited(helper));
            Assert.Equal(new[] { "None>Connecting", "Connecting>Connected" }, events.Statuses);
            var writes = bow.WritesSnapshot();
            Assert.Equal(InitCommands, writes.Select(w => w.Text));
            // Consecutive init commands must be roughly 0.3 seconds apart; the range 0.28–0.34
            // allows for frame granularity.
            for (int i = 1; i < writes.Count; i++)
            {
                Assert.InRange(writes[i].Time - writes[i - 1].Time, 0.28f, 0.34f);
            }
            Assert.Equal(6, writesWhenInited);
            // A null expected permission means the grant set must stay empty. This shows that iOS
            // and Windows never touch Android permissions.
            if (askedPermission == null)
            {
                Assert.Empty(Permission.Granted);
            }
            else
            {
                Assert.Contains(askedPermission, Permission.Granted);
            }
        }

        /// <summary>
        /// Filters and target names are both '|'-separated lists that are trimmed and compared
        /// without case. A whitespace-only filter acts like no filter, so "HOUYI PRO" still
        /// connects. A device that matches none of the names leaves the status at None and raises
        /// ScanNotFoundTargetDevice.
        /// </summary>
        [Theory]
        [InlineData(RuntimePlatform.Android, null, null, " apollo ", true)]
        [InlineData(RuntimePlatform.Android, "   ", null, "HOUYI PRO", true)]
        [InlineData(RuntimePlatform.Android, " Bow A |BOW B ", null, "bow b", true)]
        [InlineData(RuntimePlatform.Android, "Bow A", null, "HOUYI Pro", false)]
        [InlineData(RuntimePlatform.Android, null, "Bow C | Bow D", "bow d", true)]
        [InlineData(RuntimePlatform.Android, null, "Bow C", "HOUYI Pro", false)]
        [InlineData(RuntimePlatform.WindowsPlayer, null, null, " apollo ", true)]
        [InlineData(RuntimePlatform.WindowsPlayer, " Bow A |BOW B ", null, "bow b", true)]
        [InlineData(RuntimePlatform.WindowsPlayer, "Bow A", null, "HOUYI Pro", false)]
        [InlineData(RuntimePlatform.WindowsPlayer, null, "Bow C", "bow c", true)]
        public void ConnectPicksTheDeviceByFilterOrTargetNamesTrimmedAndCaseInsensitive(
            RuntimePlatform platform, string filters, string targetNames, string deviceName, bool connects)
        {
            var helper = Facade(platform);
            if (filters != null)
            {
                helper.SetFilters(filters);
            }
            if (targetNames != null)
            {
                helper.SetTargetDeviceName(targetNames);
            }
            var bow = new SimulatedBleDevice(deviceName, NextAddress()).PutNearby();
            var events = new Events(helper);

            helper.Connect("u", 1);
            EngineStandIn.RunFor(2f);

            // Checking the bow, the facade status and the error list together catches a link that
            // connected on one side only.
            Assert.Equal(connects, bow.Connected);
            Assert.Equal(connects ? BluetoothStatusEnum.Connected : BluetoothStatusEnum.None, helper.GetBluetoothStatus());
            Assert.Equal(!connects, events.Errors.Contains(BluetoothError.ScanNotFoundTargetDevice));
        }

        /// <summary>
        /// The MAC string may use colons, dashes or no separators, in either case, and on iPhone it
        /// may be a comma-separated list. A single differing byte (FF against 01) must fail to
        /// match.
        /// </summary>
        [Theory]
        [InlineData(RuntimePlatform.Android, "AA:BB:CC:DD:E7:01", "aa-bb-cc-dd-e7-01", true)]
        [InlineData(RuntimePlatform.IPhonePlayer, "AA:BB:CC:DD:E7:02", "11:22:33:44:55:66, aa:bb:cc:dd:e7:02", true)]
        [InlineData(RuntimePlatform.WindowsPlayer, "AA:BB:CC:DD:E7:03", "aabbccdde703", true)]
        [InlineData(RuntimePlatform.Android, "AA:BB:CC:DD:E7:04", "AA:BB:CC:DD:E7:FF", false)]
        [InlineData(RuntimePlatform.WindowsPlayer, "AA:BB:CC:DD:E7:05", "AA:BB:CC:DD:E7:FF", false)]
        public void ConnectByMacMatchesTheAddressWhateverItsSeparatorsAndCase(
            RuntimePlatform platform, string address, string macStr, bool connects)
        {
            var helper = Facade(platform);
            // This decoy carries the bow's usual name. With name matching turned off below, it
            // must not be picked even though its name would otherwise match.
            var namedLikeABow = new SimulatedBleDevice("HOUYI Pro", "11:22:33:44:55:00").PutNearby();
            var bow = new SimulatedBleDevice("Unnamed", address).PutNearby();
            helper.SetIsConnectName(false);
            helper.SetConnectMacStr(macStr);
            var events = new Events(helper);

            helper.Connect("u", 1);
            EngineStandIn.RunFor(2f);

            Assert.Equal(connects, bow.Connected);
            Assert.False(namedLikeABow.Connected);
            Assert.Equal(!connects, events.Errors.Contains(BluetoothError.ScanNotFoundTargetDevice));
        }

        [Theory]
        [InlineData(RuntimePlatform.Android, "no device", BluetoothError.ScanNotFoundTargetDevice)]
        [InlineData(RuntimePlatform.WindowsPlayer, "no device", BluetoothError.ScanNotFoundTargetDevice)]
        [InlineData(RuntimePlatform.Android, "off", BluetoothError.BluetoothNotEnabled)]
        [InlineData(RuntimePlatform.Android, "no adapter", BluetoothError.BluetoothNotEnabled)]
        [InlineData(RuntimePlatform.Android, "android.permission.ACCESS_FINE_LOCATION", BluetoothError.LocationPermissionNotGranted)]
        [InlineData(RuntimePlatform.Android, "android.permission.BLUETOOTH_CONNECT", BluetoothError.ScanPermissionNotGranted)]
        public void AFailedConnectIsReportedLeavesStatusNoneAndALaterConnectWorks(
            RuntimePlatform platform, string fault, BluetoothError expected)
        {
            // The bow is only put nearby when the fault is something other than "no device". That
            // way each fault case starts with exactly one obstacle.
            var helper = Facade(platform);
            var bow = new SimulatedBleDevice("HOUYI Pro", NextAddress());
            if (fault != "no device")
            {
                bow.PutNearby();
            }
            BluetoothAdapter.Enabled = fault != "off";
            BluetoothAdapter.Present = fault != "no adapter";
            bool permission = fault.StartsWith("android.");
            if (permission)
            {
                Permission.SetUserAnswer(fault, fault.Contains("LOCATION") ? PermissionAnswer.Deny : PermissionAnswer.DenyAndDontAskAgain);
            }
            var events = new Events(helper);

            helper.Connect("u", 1);
            EngineStandIn.RunFor(2f);

            Assert.Contains(expected, events.Errors);
            Assert.Equal(BluetoothStatusEnum.None, helper.GetBluetoothStatus());
            Assert.False(bow.Connected);

            // Every obstacle is removed before the second Connect, to show that a failed attempt
            // leaves nothing behind that blocks a later link.
            bow.PutNearby();
            BluetoothAdapter.Enabled = true;
            BluetoothAdapter.Present = true;
            if (permission)
            {
                Permission.SetUserAnswer(fault, PermissionAnswer.Grant);
            }
            helper.Connect("u", 1);
            Assert.True(RunUntilInited(helper));
        }

        /// <summary>
        /// A null or empty user tag, or a device id of 0, must be rejected up front. That means no
        /// status change, no error, no permission request and no link, even after three seconds.
        /// </summary>
        [Theory]
        [InlineData(null, 1)]
        [InlineData("", 1)]
        [InlineData("u", 0)]
        public void ConnectWithoutUserTagsOrAPositiveDeviceIdDoesNothing(string userTags, int deviceId)
        {
            var helper = Facade(RuntimePlatform.Android);
            var bow = new SimulatedBleDevice("HOUYI Pro", NextAddress()).PutNearby();
            var events = new Events(helper);

            helper.Connect(userTags, deviceId);
            EngineStandIn.RunFor(3f);

            Assert.Empty(events.Statuses);
            Assert.Empty(events.Errors);
            Assert.Empty(Permission.Granted);
            Assert.False(bow.Connected);
        }

        /// <summary>
        /// The accepted MAC form is six pairs of uppercase hex separated by colons inside braces.
        /// The accepted version form is 'V' with three numeric parts inside braces. A trailing
        /// CR/LF is stripped, while lowercase hex, a wrong pair count or length, a non-hex digit, a
        /// lowercase 'v', two version parts or missing braces are all ignored.
        /// </summary>
        [Theory]
        [InlineData("{AA:BB:CC:DD:EE:FF}", "{AA:BB:CC:DD:EE:FF}", null)]
        [InlineData("{01:23:45:67:89:AB}\r\n", "{01:23:45:67:89:AB}", null)]
        [InlineData("{V1.2.3}\n", null, "{V1.2.3}")]
        [InlineData("{aa:bb:cc:dd:ee:ff}", null, null)]
        [InlineData("{AA:BB:CC:DD:EE}", null, null)]
        [InlineData("{AAB:B:CC:DD:EE:FF}", null, null)]
        [InlineData("{AA:BB:CC:DD:E{:FF}", null, null)]
        [InlineData("{AA:BB:CC:DD:EE:FG}", null, null)]
        [InlineData("{V1.2}", null, null)]
        [InlineData("{V1.x.3}", null, null)]
        [InlineData("{v1.2.3}", null, null)]
        [InlineData("V1.2.3", null, null)]
        public void MacAndVersionPacketsAreParsedAndMalformedOnesIgnored(string packet, string mac, string version)
        {
            var (helper, bow) = ConnectBow(address: NextAddress());
            // The same storage mode is set in every test that sends a MAC packet.
            helper.calibrateDataStorageMode = CalibrateDataStorageMode.Local;

            bow.Send(packet);
            EngineStandIn.RunFrames(2);

            Assert.Equal(mac, helper.GetMacAddress());
            Assert.Equal(version, helper.GetDeviceVersion());
        }

        /// <summary>
        /// With 499 filler packets the version packet is accepted; with 500 before it, it is
        /// ignored. That places the cut-off exactly at that boundary.
        /// </summary>
        [Theory]
        [InlineData(499, "{V1.2.3}")]
        [InlineData(500, null)]
        public void MacAndVersionAreLookedForOnlyInTheFirst500Packets(int packetsBefore, string version)
        {
            var (helper, bow) = ConnectBow(address: NextAddress());
            for (int i = 0; i < packetsBefore; i++)
            {
                bow.Send(0);
            }

            bow.Send("{V1.2.3}");
            EngineStandIn.RunFrames(2);

            Assert.Equal(version, helper.GetDeviceVersion());
        }

        /// <summary>Binds record ("u", 1) to a first bow, then puts another bow of the same name in its place.</summary>
        private static (ValsaNiaHelper helper, SimulatedBleDevice other) BindRecordThenSwapDevice()
        {
            var (helper, bow) = ConnectBow(address: NextAddress());
            helper.calibrateDataStorageMode = CalibrateDataStorageMode.Local;
            bow.Send("{AA:BB:CC:DD:EE:01}");
            EngineStandIn.RunFrames(2);
            helper.Disconnect();
            bow.Remove();
            // The replacement has the same name but a fresh address, so only the MAC it reports
            // can tell it apart from the bound bow.
            return (helper, new SimulatedBleDevice("HOUYI Pro", NextAddress()).PutNearby());
        }

        [Fact]
        public void ScansPassOverUnnamedDevicesToTheBow()
        {
            var helper = Facade(RuntimePlatform.Android);
            // One nameless device has a null name and the other an empty one. Both are nearby
            // before the bow, so a scan that stopped at the first result would miss it.
            new SimulatedBleDevice(null, NextAddress()).PutNearby();
            var unnamed = new SimulatedBleDevice("", NextAddress()).PutNearby();
            var bow = new SimulatedBleDevice("HOUYI Pro", NextAddress()).PutNearby();
            helper.Connect("u", 1);
            EngineStandIn.RunFor(2f);
            Assert.True(bow.Connected);
            helper.Disconnect();
            EngineStandIn.RunFor(1f);

            // The same scan is repeated through the BluetoothAim component wired to this facade.
            // This checks that that entry point also skips the nameless devices.
            var older = new GameObject("older").AddComponent<BluetoothAim>();
            older.valsaNiaHelper = helper;
            older.Connect();
            EngineStandIn.RunFor(2f);
            Assert.True(bow.Connected);
            Assert.False(unnamed.Connected);
        }

        [Fact]
        public void TheOlderAimReadsOnlyTheStoredDeviceRecord()
        {
            var older = new GameObject("older").AddComponent<BluetoothAim>();
            older.valsaNiaHelper = ValsaNiaHelper.GetInstance();
            // Only record ("u", 1) is created, so a lookup of id 2 must return null rather than
            // build a new record.
            older.initAimDeviceInfo("u", 1, false);
            Assert.Equal(1, older.onGetAimDeviceInfos("u", 1).id);
            Assert.Null(older.onGetAimDeviceInfos("u", 2));
        }

        [Fact]
        public void SixAxisPacketsTurnTheAimByTheGyroscopeAcrossTheDeviceClocksHour()
        {
            var helper = Facade(RuntimePlatform.Android);
            var bow = new SimulatedBleDevice("HOUYI Pro", NextAddress()).PutNearby();
            helper.SetSensorAxisType(SensorAxisType.SixAxisSensor);
            var euler = Vector3.zero;
            helper.OnSixAxisRotationUpdate += e => euler = e;
            helper.Connect("u", 1);
            Assert.True(RunUntilInited(helper));
            // In six-axis mode the bow gets this shorter command list instead of InitCommands.
            Assert.Equal(new[] { "M", "B", "B" }, bow.WrittenTexts());

            // Level, turning 61 degrees a second about the vertical; the clock goes 59:59.995, 00:00.005.
            foreach (var (min, sec, ms) in new[] { (59, 59, 995), (0, 0, 5) })
                bow.Send(123, (byte)(ms >> 8), (byte)ms, 0, 0, 0, 0xF8, 0, 0, 0, 0, 0, 0x03, 0xE8, 0, 0, (byte)min, (byte)sec, 0, 125);
            // The packets carry 59:59.995 and then 00:00.005, which the code must treat as 10 ms
            // apart across the wrap. At 61 degrees a second that gives 61 × 0.010 = 0.61 degrees
            // of yaw, inside 0.5–0.7. The milliseconds go in two bytes, high byte first: 995
            // becomes 0x03, 0xE3.
            EngineStandIn.RunFrames(2);
            Assert.InRange(euler.y, 0.5f, 0.7f);
        }

        [Fact]
        public void TheFirstMacBindsTheDeviceRecordAndAnotherDeviceUnderItIsDisconnected()
        {
            // The first MAC packet stores the MAC in record 1 and marks it initialised, which the
            // tuple assertion checks field by field.
            var (helper, other) = BindRecordThenSwapDevice();
            var stored = helper.GetDeviceInfo("u", 1);
            Assert.Equal((1, "{AA:BB:CC:DD:EE:01}", true), (stored.id, stored.mac, stored.bInitMac));
            var events = new Events(helper);

            helper.Connect("u", 1);
            Assert.True(RunUntilInited(helper));
            other.Send("{AA:BB:CC:DD:EE:02}");
            EngineStandIn.RunFrames(2);

            // The other bow connects under record 1 but reports a different MAC. It must be cut
            // off with exactly one MacAddressAndDeviceMismatch, and record 1 must keep its stored
            // MAC.
            Assert.Equal(new[] { BluetoothError.MacAddressAndDeviceMismatch }, events.Errors);
            Assert.Equal(BluetoothStatusEnum.None, helper.GetBluetoothStatus());
            Assert.False(other.Connected);
            Assert.Null(helper.GetMacAddress());
            Assert.Equal("{AA:BB:CC:DD:EE:01}", helper.GetDeviceInfo("u", 1).mac);

            // Reading record 1 while the other bow connects under record 2 leaves the link's record alone.
            helper.Connect("u", 2);
            // Under record 2 the same bow binds its own MAC without raising a second error. Record
            // 3, never connected, still does not exist.
            Assert.True(RunUntilInited(helper));
            Assert.Equal("{AA:BB:CC:DD:EE:01}", helper.GetDeviceInfo("u", 1).mac);
            other.Send("{AA:BB:CC:DD:EE:02}");
            EngineStandIn.RunFrames(2);

            Assert.Single(events.Errors);
            Assert.True(other.Connected);
            Assert.Equal("{AA:BB:CC:DD:EE:02}", helper.GetDeviceInfo("u", 2).mac);
            Assert.Null(helper.GetDeviceInfo("u", 3));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RecreatingOrClearingTheDeviceRecordLetsAnotherDeviceBindIt(bool clear)
        {
            // Either clearing record 1 or passing true as Connect's third argument must let a
            // different device bind it without a mismatch. In the second case the record is
            // overwritten with the new MAC.
            var (helper, other) = BindRecordThenSwapDevice();
            var events = new Events(helper);
            if (clear)
            {
                helper.ClearDeviceInfo("u", 1);
                Assert.Null(helper.GetDeviceInfo("u", 1));
            }

            helper.Connect("u", 1, !clear);
            Assert.True(RunUntilInited(helper));
            other.Send("{AA:BB:CC:DD:EE:02}");
            EngineStandIn.RunFrames(2);

            Assert.Empty(events.Errors);
            Assert.Equal("{AA:BB:CC:DD:EE:02}", helper.GetMacAddress());
            Assert.Equal("{AA:BB:CC:DD:EE:02}", helper.GetDeviceInfo("u", 1).mac);
        }

        [Theory]
        [InlineData(RuntimePlatform.Android)]
        [InlineData(RuntimePlatform.WindowsPlayer)]
        public void DisconnectClearsTheLinkStateAndDropsQueuedCommands(RuntimePlatform platform)
        {
            var (helper, bow) = ConnectBow(platform, address: NextAddress());
            helper.calibrateDataStorageMode = CalibrateDataStorageMode.Local;
            bow.Send("{AA:BB:CC:DD:EE:01}");
            bow.Send("{V1.2.3}");
            // This two-byte packet is the battery report; the level 80 is asserted straight after.
            bow.Send(80, 0x0A);
            EngineStandIn.RunFrames(2);
            Assert.Equal(80, helper.GetBattery());
            Assert.True(helper.StartRotationSensor());
            Assert.True(helper.StartShootingSensor());

            // Disconnect must reset the MAC, version, battery and inited flag synchronously, with
            // no frames run in between.
            helper.Disconnect();

            Assert.Equal(BluetoothStatusEnum.None, helper.GetBluetoothStatus());
            Assert.Null(helper.GetMacAddress());
            Assert.Null(helper.GetDeviceVersion());
            Assert.Equal(0, helper.GetBattery());
            Assert.False(helper.IsBluetoothModuleInited());
            Assert.False(bow.Connected);

            // Writes made before the reconnect are skipped. The twenty extra frames give any
            // leftover rotation or shooting command time to go out, so an exact InitCommands match
            // proves the queue was emptied.
            int written = bow.WritesSnapshot().Count;
            helper.Connect("u", 1);
            Assert.True(RunUntilInited(helper));
            EngineStandIn.RunFrames(20);
            Assert.Equal(InitCommands, bow.WrittenTexts().Skip(written));
        }

        [Fact]
        public void QueuedCommandsWaitForInitGoOutAtLeastAFifthOfASecondApartAndAnImmediateRepeatIsDropped()
        {
            // On a fresh facade that has not linked, queueing a command must return false.
            Assert.False(Facade(RuntimePlatform.Android).StartRotationSensor());
            var (helper, bow) = ConnectBow(address: NextAddress());

            // All four calls return true, but the second Start directly repeats the first and is
            // not sent. The bow therefore sees "3", "4", "3".
            Assert.True(helper.StartRotationSensor());
            Assert.True(helper.StartRotationSensor());
            Assert.True(helper.StopRotationSensor());
            Assert.True(helper.StartRotationSensor());
            EngineStandIn.RunFor(1f);

            var sent = bow.WritesSnapshot().Skip(InitCommands.Length).ToList();
            Assert.Equal(new[] { "3", "4", "3" }, sent.Select(w => w.Text));
            for (int i = 1; i < sent.Count; i++)
            {
                // Queued commands are spaced about 0.2 seconds apart; the range 0.19–0.23 allows
                // for frame timing.
                Assert.InRange(sent[i].Time - sent[i - 1].Time, 0.19f, 0.23f);
            }
        }

        [Theory]
        [InlineData(RuntimePlatform.Android)]
        [InlineData(RuntimePlatform.WindowsPlayer)]
        public void ALinkLostOutOfRangeEndsAtTheNextWrite(RuntimePlatform platform)
        {
            var (helper, bow) = ConnectBow(platform, address: NextAddress());
            var events = new Events(helper);
            // Taking the bow out of range alone does not change the status. The loss is only
            // noticed when the next write is attempted.
            bow.Remove();
            EngineStandIn.RunFrames(5);
            Assert.Equal(BluetoothStatusEnum.Connected, helper.GetBluetoothStatus());

            helper.StartShootingSensor();
            EngineStandIn.RunFrames(5);

            Assert.Equal(new[] { "Connected>None" }, events.Statuses);
        }

        [Fact]
        public void WindowsHeartBeatDropsALinkThatSendsNothingForTheInterval()
        {
            Application.platform = RuntimePlatform.WindowsPlayer;
            var bow = new SimulatedBleDevice("HOUYI Pro", NextAddress()).PutNearby();
            var helper = ValsaNiaHelper.GetInstance();
            // A BleWinHelper is registered on the facade's Windows link so its heartbeat interval
            // can be set after the module inits.
            var bleWinHelper = BleWinHelper.RegisterTo(helper, helper.CreateBluetoothWindows(), "second");
            helper.Connect("u", 1);
            Assert.True(EngineStandIn.RunUntil(() => helper.IsBluetoothModuleInited(), 10f));
            bleWinHelper.SetHeartBeat(1f);
            // The bow sends every 0.5 seconds, well inside the 1-second heartbeat. After the last
            // send, 0.5 + 0.4 = 0.9 seconds pass and the link holds. The next 0.2 seconds take the
            // silence to 1.1 seconds, and the link must drop.
            for (int i = 0; i < 6; i++)
            {
                bow.Send(0);
                EngineStandIn.RunFor(0.5f);
            }
            EngineStandIn.RunFor(0.4f);
            Assert.Equal(BluetoothStatusEnum.Connected, helper.GetBluetoothStatus());

            EngineStandIn.RunFor(0.2f);

            Assert.Equal(BluetoothStatusEnum.None, helper.GetBluetoothStatus());
            Assert.False(bow.Connected);
        }

        [Fact]
        public void NewInstanceMakesASecondFacadeWithItsOwnLinkAndGetInstanceKeepsTheFirst()
        {
            var first = Facade(RuntimePlatform.Android);
            var second = ValsaNiaHelper.NewInstance();
            var bowA = new SimulatedBleDevice("Bow A", NextAddress()).PutNearby();
            var bowB = new SimulatedBleDevice("Bow B", NextAddress()).PutNearby();
            first.SetFilters("Bow A");
            second.SetFilters("Bow B");

            // Both facades connect at once, but the second stays at None while the first links. It
            // only succeeds on a repeated Connect, after which both bows get the full init
            // sequence.
            first.Connect("u", 1);
            second.Connect("u", 2);
            Assert.True(EngineStandIn.RunUntil(() => first.GetBluetoothStatus() == BluetoothStatusEnum.Connected));
            Assert.Equal(BluetoothStatusEnum.None, second.GetBluetoothStatus());
            second.Connect("u", 2);
            Assert.True(EngineStandIn.RunUntil(() => first.IsBluetoothModuleInited() && second.IsBluetoothModuleInited(), 10f));
            bowB.Send("{V1.2.3}");
            EngineStandIn.RunFrames(2);

            // GetInstance must still return the first facade, and the version packet from bow B
            // must reach only the second facade.
            Assert.Same(first, ValsaNiaHelper.GetInstance());
            Assert.NotSame(first, second);
            Assert.Equal(InitCommands, bowA.WrittenTexts());
            Assert.Equal(InitCommands, bowB.WrittenTexts());
            Assert.Equal("{V1.2.3}", second.GetDeviceVersion());
            Assert.Null(first.GetDeviceVersion());
        }
    }
}
