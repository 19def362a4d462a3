using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BelraLio.CMD;
using Stubs;
using Stubs.Android;
using UnityEngine;
using UnityEngine.Android;
using Xunit;

namespace BelraLio.Tests
{
    public class CMDTests : EngineTest, IDisposable
    {
        private const string Scan = "android.permission.BLUETOOTH_SCAN";
        private const string Link = "android.permission.BLUETOOTH_CONNECT";
        private const string Location = "android.permission.ACCESS_FINE_LOCATION";
        private const string Camera = "android.permission.CAMERA";
        private const string Mac = "AA:BB:CC:DD:EE:10";

        /// <summary>
        /// Every manager made by NewCmd, kept so Dispose can clean each one up.
        /// </summary>
        private readonly List<CMDManager> managers = new List<CMDManager>();
        /// <summary>
        /// Callback records in arrival order. A concurrent queue is used because callbacks may fire
        /// off the test thread.
        /// </summary>
        private readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
        /// <summary>
        /// Each notification's bytes paired with the id of the thread that delivered it. The
        /// delivery test checks that id against the test thread.
        /// </summary>
        private readonly ConcurrentQueue<(byte[] data, int thread)> notified = new ConcurrentQueue<(byte[] data, int thread)>();

        /// <summary>
        /// Cleanup runs on every manager before the base Dispose, so no manager is left connected
        /// when the test ends.
        /// </summary>
        void IDisposable.Dispose()
        {
            foreach (var cmd in managers)
            {
                cmd.Cleanup();
            }
            Dispose();
        }

        /// <summary>
        /// Forces the Android platform before constructing the manager. It also subscribes to each
        /// event as a short log entry such as "found &lt;name&gt; &lt;mac&gt;" or "failed
        /// &lt;state&gt;".
        /// </summary>
        private CMDManager NewCmd()
        {
            Application.platform = RuntimePlatform.Android;
            var cmd = new CMDManager();
            managers.Add(cmd);
            cmd.OnCMDDeviceFound += (name, mac) => log.Enqueue($"found {name} {mac}");
            cmd.OnCMDScanFailed += (state, reason) => log.Enqueue($"failed {state}");
            cmd.OnCMDBLEConnected += () => log.Enqueue("connected");
            cmd.OnCMDBLEReady += () => log.Enqueue("ready");
            cmd.OnCMDBLEDisconnected += () => log.Enqueue("disconnected");
            cmd.OnPermissionDenied += p => log.Enqueue("denied " + p);
            cmd.OnPermissionDontAsk += p => log.Enqueue("dontask " + p);
            cmd.OnCMDBLENotify += data => notified.Enqueue((data, Environment.CurrentManagedThreadId));
            return cmd;
        }

        /// <summary>
        /// Grants only scan and connect, which is enough for SDK 31 and above. Location stays
        /// ungranted.
        /// </summary>
        private static void GrantBluetooth()
        {
            Permission.Granted.UnionWith(new[] { Scan, Link });
        }

        /// <summary>Runs frames while the plug-in's threads work in real time.</summary>
        private static bool Wait(Func<bool> condition, float seconds = 20f)
        {
            // The 2 ms sleep per frame lets the plug-in threads make real progress while simulated
            // frames advance. Returns false if the condition is still false after the given
            // seconds.
            return EngineStandIn.RunUntil(() => { Thread.Sleep(2); return condition(); }, seconds);
        }

        private int Count(string entry) => log.Count(e => e == entry);

        private SimulatedBleDevice Connect(CMDManager cmd)
        {
            GrantBluetooth();
            var device = new SimulatedBleDevice("CMD-01", Mac).PutNearby();
            // The UUIDs must be set before ConnectMac so the manager uses the simulated device's
            // service and characteristics.
            cmd.SetUUIDs(SimulatedBleDevice.Service, SimulatedBleDevice.WriteCharacteristic, SimulatedBleDevice.NotifyCharacteristic);
            Assert.True(cmd.ConnectMac(Mac));
            // Waits for exactly one "ready" entry, so a manager that reported ready twice would
            // time out here.
            Assert.True(Wait(() => Count("ready") == 1));
            return device;
        }

        /// <summary>
        /// Formats each notification as dash-separated hex, for example {2, 2} becomes "02-02".
        /// </summary>
        private IEnumerable<string> NotifiedHex() => notified.Select(n => BitConverter.ToString(n.data));

        /// <summary>
        /// On SDK 31 the manager asks for scan and then connect, one per frame, and never asks for
        /// location. On SDK 30 it asks for location only. The pattern match ignores case, so "my
        /// houyi" is found and "Gun" is not.
        /// </summary>
        [Theory]
        [InlineData(31, Scan, Link, Location)]
        [InlineData(30, Location, null, Scan)]
        public void StartScanAsksForThePermissionsOneAfterTheOtherThenReportsEachMatchingDevice(int sdk, string first, string second, string notAsked)
        {
            BuildVersion.SDK_INT = sdk;
            new SimulatedBleDevice("HOUYI-01", "AA:00:00:00:00:01").PutNearby();
            new SimulatedBleDevice("Gun", "AA:00:00:00:00:02").PutNearby();
            new SimulatedBleDevice("my houyi", "AA:00:00:00:00:03").PutNearby();
            var cmd = NewCmd();

            cmd.StartScan("HOUYI");
            Assert.False(PermissionManager.Has(first));
            EngineStandIn.RunFrame();
            Assert.True(PermissionManager.Has(first));
            if (second != null)
            {
                Assert.False(PermissionManager.Has(second));
                EngineStandIn.RunFrame();
                Assert.True(PermissionManager.Has(second));
            }

            Assert.True(Wait(() => log.Count >= 2));
            Assert.Equal(new[] { "found HOUYI-01 AA:00:00:00:00:01", "found my houyi AA:00:00:00:00:03" }, log);
            Assert.False(PermissionManager.Has(notAsked));
        }

        /// <summary>
        /// With permissions already granted and no matching device, the scan must report a single
        /// failure with state DEVICE_NULL and no found entries.
        /// </summary>
        [Fact]
        public void AScanThatFindsNothingReportsDeviceNull()
        {
            GrantBluetooth();
            new SimulatedBleDevice("Gun", "AA:00:00:00:00:02").PutNearby();
            var cmd = NewCmd();

            cmd.StartScan("HOUYI");

            Assert.True(Wait(() => !log.IsEmpty));
            Assert.Equal(new[] { "failed DEVICE_NULL" }, log);
        }

        [Theory]
        [InlineData(Scan, PermissionAnswer.Deny, "denied ")]
        [InlineData(Link, PermissionAnswer.DenyAndDontAskAgain, "dontask ")]
        public void ARefusedPermissionIsReportedAndNoScanStarts(string refused, PermissionAnswer answer, string report)
        {
            new SimulatedBleDevice("HOUYI-01", "AA:00:00:00:00:01").PutNearby();
            Permission.SetUserAnswer(refused, answer);
            // The global scanner callback is nulled first, so the final assertion shows a refused
            // permission never installs one.
            CMDTransparentProxyActivity.globalCMDScannerCallback = null;
            var cmd = NewCmd();

            cmd.StartScan("HOUYI");
            EngineStandIn.RunFrames(3);

            Assert.Equal(new[] { report + refused }, log);
            Assert.Null(CMDTransparentProxyActivity.globalCMDScannerCallback);
            // After the scan permission is denied, connect is never asked for. After connect is
            // denied with don't-ask-again, it stays ungranted.
            Assert.False(PermissionManager.Has(Link));
        }

        [Fact]
        public void ConnectMacReportsConnectedThenReadyAndRefusesAnEmptyMac()
        {
            var cmd = NewCmd();
            // An empty MAC is rejected immediately and logs nothing, so the later log holds only
            // "connected" and "ready".
            Assert.False(cmd.ConnectMac(""));

            var device = Connect(cmd);

            Assert.Equal(new[] { "connected", "ready" }, log);
            Assert.True(device.Connected);
        }

        [Fact]
        public void ConnectMacAwaitingThePermissionDialogReturnsFalseThenConnectsOnceGranted()
        {
            var device = new SimulatedBleDevice("CMD-01", Mac).PutNearby();
            var cmd = NewCmd();

            // No permission is granted beforehand, so ConnectMac returns false while the request
            // is pending. The link and "ready" still follow once the request is answered.
            Assert.False(cmd.ConnectMac(Mac));

            Assert.True(Wait(() => Count("ready") == 1));
            Assert.True(device.Connected);
        }

        /// <summary>
        /// While unlinked, all three write paths return false.
        /// </summary>
        [Fact]
        public void SendCommandWritesHexAsBytesAndTheRestAsTextAndFailsWhileNotConnected()
        {
            var cmd = NewCmd();
            Assert.False(cmd.WriteString("hello"));
            Assert.False(cmd.WriteBytes(new byte[] { 1 }));
            Assert.False(cmd.SendCommand("A1 0F"));
            var device = Connect(cmd);

            Assert.True(cmd.SendCommand("A1 0F"));
            Assert.True(cmd.SendCommand("hello"));
            // A whitespace-only command returns false and writes nothing, which is why exactly two
            // writes are expected.
            Assert.False(cmd.SendCommand("  "));

            var writes = device.WritesSnapshot();
            Assert.Equal(2, writes.Count);
            Assert.Equal(new byte[] { 0xA1, 0x0F }, writes[0].Data);
            Assert.Equal("hello", writes[1].Text);
        }

        /// <summary>
        /// Whitespace is ignored and hex may be lowercase, but text is sent as bytes only when
        /// every character forms a complete hex pair. An odd digit ("A1 0") or a non-hex digit ("A1
        /// 0G") sends the original text unchanged.
        /// </summary>
        [Theory]
        [InlineData("a10f", "A1-0F")]
        [InlineData("A1\t 0F ", "A1-0F")]
        [InlineData("A1 0", null)]
        [InlineData("A1 0G", null)]
        public void SendCommandSendsOnlyWholeHexPairsAsBytes(string text, string bytes)
        {
            var cmd = NewCmd();
            var device = Connect(cmd);

            Assert.True(cmd.SendCommand(text));

            var write = Assert.Single(device.WritesSnapshot());
            // A null expected value means the write must be the original text; otherwise its bytes
            // are compared as dash-separated hex.
            Assert.Equal(bytes ?? text, bytes == null ? write.Text : BitConverter.ToString(write.Data));
        }

        [Fact]
        public void DevicePacketsComeOutOneByOneInOrderOnTheMainThread()
        {
            var cmd = NewCmd();
            var device = Connect(cmd);

            device.Send(1);
            device.Send(2, 2);
            device.Send(3, 3, 3);

            Assert.True(Wait(() => notified.Count == 3));
            Assert.Equal(new[] { "01", "02-02", "03-03-03" }, NotifiedHex());
            // Every notification must arrive on the thread running the test, the one that runs the
            // engine frames.
            Assert.All(notified, n => Assert.Equal(Environment.CurrentManagedThreadId, n.thread));
        }

        [Fact]
        public void ABurstOfPacketsMergedByThePlugInIsSplitBackWhole()
        {
            var cmd = NewCmd();
            var device = Connect(cmd);
            // Forty packets of lengths i % 4, so every fourth packet is empty, except packet 7,
            // which is 300 bytes of 0x07. Sent back to back, they must come out as the same forty
            // packets in order, empty ones included.
            var packets = Enumerable.Range(0, 40)
                .Select(i => Enumerable.Repeat((byte)i, i == 7 ? 300 : i % 4).ToArray()).ToList();

            foreach (var packet in packets)
            {
                device.Send(packet);
            }

            Assert.True(Wait(() => notified.Count == packets.Count));
            Assert.Equal(packets.Select(p => BitConverter.ToString(p)), NotifiedHex());
        }

        [Fact]
        public void DisconnectReportsDisconnectedAndKeepsDeliveringAfterReconnecting()
        {
            var cmd = NewCmd();
            var device = Connect(cmd);

            cmd.Disconnect();
            // The "disconnected" entry is expected as soon as Disconnect returns, without running
            // any frames.
            Assert.Equal("disconnected", log.Last());
            Assert.False(device.Connected);

            Assert.True(cmd.ConnectMac(Mac));
            Assert.True(Wait(() => Count("ready") == 2));
            device.Send(9);
            Assert.True(Wait(() => notified.Count == 1));
        }

        /// <summary>
        /// After Cleanup the manager can still connect and reach "ready" a second time. A packet
        /// sent afterwards must not be delivered within four seconds.
        /// </summary>
        [Fact]
        public void CleanupStopsTheWorkerSoAPacketArrivingAfterItNeverComesOut()
        {
            var cmd = NewCmd();
            var device = Connect(cmd);

            cmd.Cleanup();
            Assert.Equal("disconnected", log.Last());

            Assert.True(cmd.ConnectMac(Mac));
            Assert.True(Wait(() => Count("ready") == 2));
            device.Send(9);
            Assert.False(Wait(() => !notified.IsEmpty, 4f));
        }

        /// <summary>
        /// When the permission is already held, only the granted callback runs, synchronously
        /// inside Request, and running more frames does not call it again.
        /// </summary>
        [Fact]
        public void PermissionRequestCallsGrantedAtOnceWhenAlreadyGranted()
        {
            Application.platform = RuntimePlatform.Android;
            Permission.Granted.Add(Camera);
            int granted = 0;

            PermissionManager.Request(Camera, () => granted++, () => granted += 10, () => granted += 100);

            Assert.Equal(1, granted);
            EngineStandIn.RunFrames(2);
            Assert.Equal(1, granted);
        }

        /// <summary>
        /// Nothing is called and nothing is granted until frames run. Then exactly one callback
        /// matching the answer fires, and the permission is held only if it was granted.
        /// </summary>
        [Theory]
        [InlineData(PermissionAnswer.Grant, "granted")]
        [InlineData(PermissionAnswer.Deny, "denied")]
        [InlineData(PermissionAnswer.DenyAndDontAskAgain, "dontask")]
        public void PermissionRequestCallsExactlyOneCallbackOnceTheUserAnswers(PermissionAnswer answer, string expected)
        {
            Application.platform = RuntimePlatform.Android;
            Permission.SetUserAnswer(Camera, answer);
            var calls = new List<string>();

            PermissionManager.Request(Camera, () => calls.Add("granted"), () => calls.Add("denied"), () => calls.Add("dontask"));
            Assert.Empty(calls);
            Assert.False(PermissionManager.Has(Camera));

            EngineStandIn.RunFrames(2);
            Assert.Equal(new[] { expected }, calls);
            Assert.Equal(answer == PermissionAnswer.Grant, PermissionManager.Has(Camera));
        }

        /// <summary>
        /// Two scans are started before the permissions are answered. Both report only GUN-01, so
        /// the earlier "HOUYI" pattern is replaced by the later one.
        /// </summary>
        [Fact]
        public void AScanStartedAgainBeforeTheGrantUsesTheLatestPattern()
        {
            new SimulatedBleDevice("HOUYI-01", "AA:00:00:00:00:01").PutNearby();
            new SimulatedBleDevice("GUN-01", "AA:00:00:00:00:02").PutNearby();
            var cmd = NewCmd();

            cmd.StartScan("HOUYI");
            cmd.StartScan("GUN");

            Assert.True(Wait(() => log.Count >= 2));
            Assert.Equal(new[] { "found GUN-01 AA:00:00:00:00:02", "found GUN-01 AA:00:00:00:00:02" }, log);
        }
    }
}
