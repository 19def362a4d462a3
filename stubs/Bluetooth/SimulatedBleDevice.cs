// Stand-in for a real BLE peripheral (a bow or gun aim device): one simulated device with a name,
// an address, the aim devices' GATT layout (service FFF0, write FFF2, notify FFF1), the notify
// packets it sends and the writes it receives. The three plug-in stand-ins (ArduinoBluetoothAPI,
// BleApi, the CMD Java plug-in) link to it; the host's part puts devices nearby and makes them send.
using System;
using System.Collections.Generic;
using System.Text;

namespace Stubs
{
    public class SimulatedBleDevice
    {
        public const string Service = "0000fff0-0000-1000-8000-00805f9b34fb";
        public const string WriteCharacteristic = "0000fff2-0000-1000-8000-00805f9b34fb";
        public const string NotifyCharacteristic = "0000fff1-0000-1000-8000-00805f9b34fb";

        private static readonly List<SimulatedBleDevice> nearby = new List<SimulatedBleDevice>();

        private volatile bool connected;

        public SimulatedBleDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }

        /// <summary>Like "AA:BB:CC:DD:EE:FF".</summary>
        public string Address { get; }

        public bool Connectable = true;

        /// <summary>The writes received from the host side, in order; lock it to read it.</summary>
        public List<DeviceWrite> Writes = new List<DeviceWrite>();

        /// <summary>The packets the device sends while connected (raised on the sender's thread).</summary>
        public event Action<byte[]> Notified;

        /// <summary>Raised after each write is recorded, so a host can make the device answer.</summary>
        public event Action<byte[]> WriteReceived;

        /// <summary>The devices in radio range (a copy).</summary>
        public static IReadOnlyList<SimulatedBleDevice> Nearby
        {
            get
            {
                lock (nearby)
                {
                    return nearby.ToArray();
                }
            }
        }

        public SimulatedBleDevice PutNearby()
        {
            lock (nearby)
            {
                if (!nearby.Contains(this))
                {
                    nearby.Add(this);
                }
            }
            return this;
        }

        /// <summary>Takes the device out of range, which drops its link.</summary>
        public void Remove()
        {
            lock (nearby)
            {
                nearby.Remove(this);
            }
            Disconnect();
        }

        public static void ClearNearby()
        {
            foreach (var device in Nearby)
            {
                device.Remove();
            }
        }

        public bool Connected
        {
            get { return connected; }
        }

        public void Connect()
        {
            connected = true;
        }

        public void Disconnect()
        {
            connected = false;
        }

        /// <summary>A write from the host side.</summary>
        public void Receive(byte[] data)
        {
            var write = new DeviceWrite
            {
                Time = UnityEngine.Time.realtimeSinceStartup,
                Data = (byte[])data.Clone(),
                Text = Encoding.ASCII.GetString(data)
            };
            lock (Writes)
            {
                Writes.Add(write);
            }
            WriteReceived?.Invoke(write.Data);
        }

        /// <summary>Sends one notify packet; dropped when not connected.</summary>
        public void Send(params byte[] packet)
        {
            if (!connected)
            {
                return;
            }
            Notified?.Invoke((byte[])packet.Clone());
        }

        public void Send(string ascii)
        {
            Send(Encoding.ASCII.GetBytes(ascii));
        }

        public List<DeviceWrite> WritesSnapshot()
        {
            lock (Writes)
            {
                return new List<DeviceWrite>(Writes);
            }
        }

        public List<string> WrittenTexts()
        {
            var texts = new List<string>();
            foreach (var write in WritesSnapshot())
            {
                texts.Add(write.Text);
            }
            return texts;
        }

        public class DeviceWrite
        {
            /// <summary>Time.realtimeSinceStartup when received.</summary>
            public float Time;
            public byte[] Data;
            /// <summary>Data as ASCII.</summary>
            public string Text;
        }
    }
}
