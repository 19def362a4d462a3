// Stand-in for the CMD Android Java plug-in (package com.ble.mycdmmanager) that
// BelraLio.CMD.CMDManager reaches through the Android bridge: the transparent activity that scans
// for devices, the BLE manager that links to one, and the scan state object. It works against the
// simulated BLE peripherals (Stubs.SimulatedBleDevice) and calls the SDK's proxies by method name,
// from its own threads, as the Java plug-in does.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace Stubs.Android
{
    /// <summary>The state a failed scan reports; the SDK reads its "code".</summary>
    [JavaClass("com.ble.mycdmmanager.CMDScanState")]
    public class CMDScanState
    {
        public static readonly CMDScanState DEVICE_NULL = new CMDScanState(3);
        public static readonly CMDScanState UNKNOWN_ERROR = new CMDScanState(5);

        public readonly int code;

        private CMDScanState(int code)
        {
            this.code = code;
        }
    }

    [JavaClass("com.ble.mycdmmanager.CMDTransparentProxyActivity")]
    public class CMDTransparentProxyActivity : Activity
    {
        /// <summary>The scanner callback (a CMDScannerCallback proxy), set by the SDK.</summary>
        public static AndroidJavaProxy globalCMDScannerCallback;

        /// <summary>
        /// Scans the nearby devices on a thread of its own. The "pattern" extra is a regular
        /// expression, case-insensitive, searched anywhere in the device name ("HOUYI" finds
        /// "HOUYI-01"); no pattern finds every device. Each match is reported through
        /// onDeviceFound(name, address); when none matches, onScanFailed(DEVICE_NULL, reason).
        /// </summary>
        protected override void onCreate()
        {
            AndroidJavaProxy callback = globalCMDScannerCallback;
            string pattern = getIntent().getStringExtra("pattern") ?? "";
            Thread scan = new Thread(() => Scan(callback, pattern))
            {
                IsBackground = true,
                Name = "CMDTransparentProxyActivity-Scan"
            };
            scan.Start();
        }

        private static void Scan(AndroidJavaProxy callback, string pattern)
        {
            Regex regex;
            try
            {
                regex = new Regex(pattern, RegexOptions.IgnoreCase);
            }
            catch (ArgumentException e)
            {
                callback?.Invoke("onScanFailed", new object[] { CMDScanState.UNKNOWN_ERROR, "Bad pattern: " + e.Message });
                return;
            }

            int found = 0;
            foreach (SimulatedBleDevice device in SimulatedBleDevice.Nearby)
            {
                if (device.Name != null && regex.IsMatch(device.Name))
                {
                    found++;
                    callback?.Invoke("onDeviceFound", new object[] { device.Name, device.Address });
                }
            }
            if (found == 0)
            {
                callback?.Invoke("onScanFailed", new object[] { CMDScanState.DEVICE_NULL, "No device matches " + pattern });
            }
        }
    }

    [JavaClass("com.ble.mycdmmanager.CMDBleManager")]
    public class CMDBleManager
    {
        /// <summary>One link to a device, with the notify worker that serves it.</summary>
        private class Link
        {
            public SimulatedBleDevice Device;
            public Action<byte[]> OnNotified;
            public readonly Queue<byte[]> Packets = new Queue<byte[]>();
            public bool Running = true;
            public bool Ready;
            public Thread Worker;
        }

        private readonly object sync = new object();
        private AndroidJavaProxy callback;
        // The serial-profile UUIDs common to such modules, until setUUIDs says otherwise.
        private string serviceUuid = "0000fff0-0000-1000-8000-00805f9b34fb";
        private string writeUuid = "0000fff2-0000-1000-8000-00805f9b34fb";
        private string notifyUuid = "0000fff1-0000-1000-8000-00805f9b34fb";
        private Link link;

        public CMDBleManager(Activity activity)
        {
        }

        public void setCmdBleCallback(AndroidJavaProxy callback)
        {
            this.callback = callback;
        }

        public void setUUIDs(string service, string write, string notify)
        {
            serviceUuid = service;
            writeUuid = write;
            notifyUuid = notify;
        }

        /// <summary>
        /// Starts linking to the nearby device of that address (case and separators ignored):
        /// false when none is nearby, else true, and then, on another thread, onBLEConnected and,
        /// once the service and its write and notify characteristics are found and notify is on,
        /// onBLEReady. A device that can't be linked to reports onBLEDisconnected instead.
        /// </summary>
        public bool connectMac(string mac)
        {
            SimulatedBleDevice device = null;
            foreach (SimulatedBleDevice nearby in SimulatedBleDevice.Nearby)
            {
                if (PlainAddress(nearby.Address) == PlainAddress(mac))
                {
                    device = nearby;
                }
            }
            if (device == null)
            {
                return false;
            }

            disconnect();
            Link newLink = new Link { Device = device };
            lock (sync)
            {
                link = newLink;
            }
            Thread connect = new Thread(() => Connect(newLink))
            {
                IsBackground = true,
                Name = "CMDBleManager-Connect"
            };
            connect.Start();
            return true;
        }

        private void Connect(Link newLink)
        {
            SimulatedBleDevice device = newLink.Device;
            bool connected;
            lock (sync)
            {
                if (link != newLink)
                {
                    return;
                }
                connected = device.Connectable;
                if (connected)
                {
                    device.Connect();
                }
                else
                {
                    link = null;
                }
            }
            if (!connected)
            {
                callback?.Invoke("onBLEDisconnected", new object[0]);
                return;
            }
            callback?.Invoke("onBLEConnected", new object[0]);

            // Service discovery: the device offers one service with one write and one notify
            // characteristic.
            bool found = SameUuid(serviceUuid, SimulatedBleDevice.Service)
                && SameUuid(writeUuid, SimulatedBleDevice.WriteCharacteristic)
                && SameUuid(notifyUuid, SimulatedBleDevice.NotifyCharacteristic);
            if (!found)
            {
                return;
            }
            lock (sync)
            {
                if (link != newLink)
                {
                    return;
                }
                newLink.OnNotified = packet =>
                {
                    lock (newLink.Packets)
                    {
                        newLink.Packets.Enqueue(packet);
                        Monitor.PulseAll(newLink.Packets);
                    }
                };
                device.Notified += newLink.OnNotified;
                newLink.Worker = new Thread(() => NotifyWorker(newLink))
                {
                    IsBackground = true,
                    Name = "CMDBleManager-Notify"
                };
                newLink.Worker.Start();
                newLink.Ready = true;
            }
            callback?.Invoke("onBLEReady", new object[0]);
        }

        /// <summary>
        /// Sends what arrived since the last call as one array: each packet preceded by its length
        /// in two bytes, low byte first.
        /// </summary>
        private void NotifyWorker(Link owner)
        {
            while (true)
            {
                byte[][] packets;
                lock (owner.Packets)
                {
                    while (owner.Running && owner.Packets.Count == 0)
                    {
                        Monitor.Wait(owner.Packets);
                    }
                    if (!owner.Running)
                    {
                        return;
                    }
                    packets = owner.Packets.ToArray();
                    owner.Packets.Clear();
                }

                int total = 0;
                foreach (byte[] packet in packets)
                {
                    total += 2 + packet.Length;
                }
                byte[] merged = new byte[total];
                int offset = 0;
                foreach (byte[] packet in packets)
                {
                    merged[offset] = (byte)(packet.Length & 0xFF);
                    merged[offset + 1] = (byte)(packet.Length >> 8);
                    Buffer.BlockCopy(packet, 0, merged, offset + 2, packet.Length);
                    offset += 2 + packet.Length;
                }
                callback?.Invoke("onBLENotify", new object[] { merged });
            }
        }

        /// <summary>Writes the string's UTF-8 bytes, as Java's getBytes() does.</summary>
        public bool writeString(string str)
        {
            return str != null && writeBytes(Encoding.UTF8.GetBytes(str));
        }

        /// <summary>False until the link is ready, once the device dropped it, and for null; else the device receives it.</summary>
        public bool writeBytes(byte[] bytes)
        {
            SimulatedBleDevice device;
            lock (sync)
            {
                if (bytes == null || link == null || !link.Ready || !link.Device.Connected)
                {
                    return false;
                }
                device = link.Device;
            }
            device.Receive(bytes);
            return true;
        }

        /// <summary>Drops the link, if any, and reports onBLEDisconnected.</summary>
        public void disconnect()
        {
            Link old;
            lock (sync)
            {
                old = link;
                link = null;
                if (old == null)
                {
                    return;
                }
                if (old.OnNotified != null)
                {
                    old.Device.Notified -= old.OnNotified;
                }
                lock (old.Packets)
                {
                    old.Running = false;
                    Monitor.PulseAll(old.Packets);
                }
                old.Device.Disconnect();
            }
            if (old.Worker != null && old.Worker != Thread.CurrentThread)
            {
                old.Worker.Join();
            }
            callback?.Invoke("onBLEDisconnected", new object[0]);
        }

        private static string PlainAddress(string address)
        {
            return Regex.Replace(address ?? "", "[^0-9A-Za-z]", "").ToUpperInvariant();
        }

        private static bool SameUuid(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
