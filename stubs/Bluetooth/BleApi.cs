// Stand-in for the Windows BLE DLL (BleApi) that BelraLio.BleWinHelper polls each frame: device
// scan, service and characteristic scans, subscribe, received data, send, errors, disconnect and
// quit, over the simulated BLE peripherals (Stubs.SimulatedBleDevice). Device ids look like
// Windows ones ("BluetoothLE#BluetoothLE<adapter>-<device MAC>"), UUIDs are in braces. Not bound
// to a thread: every call takes one lock.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs;
using UnityEngine;

public static class BleApi
{
    public enum ScanStatus
    {
        PROCESSING,
        AVAILABLE,
        FINISHED
    }

    public struct DeviceUpdate
    {
        public string id;
        public bool isConnectable;
        public bool isConnectableUpdated;
        public string name;
        public bool nameUpdated;
    }

    public struct Service
    {
        public string uuid;
    }

    public struct Characteristic
    {
        public string uuid;
        public string userDescription;
    }

    public struct BLEData
    {
        public byte[] buf;
        public short size;
        public string deviceId;
        public string serviceUuid;
        public string characteristicUuid;
    }

    public struct ErrorMessage
    {
        public string msg;
    }

    private class Link
    {
        public SimulatedBleDevice Device;
        public Action<byte[]> OnNotified;
    }

    /// <summary>The simulated host's own Bluetooth adapter, the first part of every device id.</summary>
    private const string AdapterAddress = "00:1a:7d:da:71:13";
    /// <summary>How long a device scan runs before it reports FINISHED, in simulated seconds.</summary>
    private const float ScanSeconds = 1f;

    private static readonly object gate = new object();
    private static bool scanning;
    private static float scanStartTime;
    private static readonly HashSet<SimulatedBleDevice> reported = new HashSet<SimulatedBleDevice>();
    private static readonly Queue<DeviceUpdate> deviceQueue = new Queue<DeviceUpdate>();
    private static readonly Queue<Service> serviceQueue = new Queue<Service>();
    private static readonly Queue<Characteristic> characteristicQueue = new Queue<Characteristic>();
    private static Queue<BLEData> dataQueue = new Queue<BLEData>();
    private static readonly Dictionary<string, Link> links = new Dictionary<string, Link>();
    private static string error = "Ok";

    public static void StartDeviceScan()
    {
        lock (gate)
        {
            scanning = true;
            scanStartTime = Time.realtimeSinceStartup;
            reported.Clear();
            deviceQueue.Clear();
        }
    }

    /// <summary>
    /// One update per call: AVAILABLE with a device seen in range, PROCESSING while the scan runs,
    /// FINISHED once it has run ScanSeconds or was stopped.
    /// </summary>
    public static ScanStatus PollDevice(ref DeviceUpdate device, bool block)
    {
        // Nothing here waits. This call and every other one in this stub ignore block, while the
        // Windows DLL, given block true, waits until it has an update or the scan has ended.
        lock (gate)
        {
            if (scanning && Time.realtimeSinceStartup - scanStartTime >= ScanSeconds)
            {
                scanning = false;
            }
            if (scanning)
            {
                foreach (var nearby in SimulatedBleDevice.Nearby)
                {
                    if (reported.Add(nearby))
                    {
                        deviceQueue.Enqueue(new DeviceUpdate
                        {
                            id = DeviceId(nearby),
                            name = nearby.Name,
                            nameUpdated = true,
                            isConnectable = nearby.Connectable,
                            isConnectableUpdated = true
                        });
                    }
                }
            }
            if (deviceQueue.Count > 0)
            {
                device = deviceQueue.Dequeue();
                return ScanStatus.AVAILABLE;
            }
            return scanning ? ScanStatus.PROCESSING : ScanStatus.FINISHED;
        }
    }

    public static void StopDeviceScan()
    {
        lock (gate)
        {
            scanning = false;
            deviceQueue.Clear();
        }
    }

    public static void ScanServices(string deviceId)
    {
        lock (gate)
        {
            serviceQueue.Clear();
            if (FindNearby(deviceId) == null)
            {
                error = "ScanServices: device " + deviceId + " not found";
                return;
            }
            serviceQueue.Enqueue(new Service { uuid = Braced(SimulatedBleDevice.Service) });
        }
    }

    public static ScanStatus PollService(out Service service, bool block)
    {
        return Poll(serviceQueue, out service);
    }

    /// <summary>
    /// An empty queue reports FINISHED at once, since ScanServices and ScanCharacteristics fill the
    /// queue before they return. The DLL scans asynchronously and reports PROCESSING until its scan
    /// is done.
    /// </summary>
    private static ScanStatus Poll<T>(Queue<T> queue, out T item)
    {
        lock (gate)
        {
            if (queue.Count > 0)
            {
                item = queue.Dequeue();
                return ScanStatus.AVAILABLE;
            }
            item = default;
            return ScanStatus.FINISHED;
        }
    }

    public static void ScanCharacteristics(string deviceId, string serviceId)
    {
        lock (gate)
        {
            characteristicQueue.Clear();
            if (FindNearby(deviceId) == null)
            {
                error = "ScanCharacteristics: device " + deviceId + " not found";
                return;
            }
            if (!SameUuid(serviceId, SimulatedBleDevice.Service))
            {
                error = "ScanCharacteristics: service " + serviceId + " not found";
                return;
            }
            foreach (var uuid in new[] { SimulatedBleDevice.NotifyCharacteristic, SimulatedBleDevice.WriteCharacteristic })
            {
                characteristicQueue.Enqueue(new Characteristic
                {
                    uuid = Braced(uuid),
                    userDescription = "no description available"
                });
            }
        }
    }

    public static ScanStatus PollCharacteristic(out Characteristic characteristic, bool block)
    {
        return Poll(characteristicQueue, out characteristic);
    }

    /// <summary>Connects to the device; from then on its notify packets queue up for PollData.</summary>
    public static bool SubscribeCharacteristic(string deviceId, string serviceId, string characteristicId, bool block)
    {
        lock (gate)
        {
            var device = FindNearby(deviceId);
            if (device == null || !device.Connectable)
            {
                error = "SubscribeCharacteristic: device " + deviceId + " not reachable";
                return false;
            }
            if (!SameUuid(serviceId, SimulatedBleDevice.Service)
                || !SameUuid(characteristicId, SimulatedBleDevice.NotifyCharacteristic))
            {
                error = "SubscribeCharacteristic: characteristic " + characteristicId + " not found";
                return false;
            }
            if (!links.ContainsKey(deviceId))
            {
                var link = new Link { Device = device };
                link.OnNotified = packet =>
                {
                    lock (gate)
                    {
                        var data = new BLEData
                        {
                            buf = new byte[512],
                            size = (short)packet.Length,
                            deviceId = deviceId,
                            serviceUuid = Braced(SimulatedBleDevice.Service),
                            characteristicUuid = Braced(SimulatedBleDevice.NotifyCharacteristic)
                        };
                        Array.Copy(packet, data.buf, packet.Length);
                        dataQueue.Enqueue(data);
                    }
                };
                device.Notified += link.OnNotified;
                links[deviceId] = link;
            }
            device.Connect();
            return true;
        }
    }

    public static bool PollData(out BLEData data, bool block)
    {
        lock (gate)
        {
            if (dataQueue.Count > 0)
            {
                data = dataQueue.Dequeue();
                return true;
            }
            data = default;
            return false;
        }
    }

    /// <summary>Hands the first size bytes to the device; an error when its link is gone.</summary>
    public static bool SendData(in BLEData data, bool block)
    {
        lock (gate)
        {
            if (!links.TryGetValue(data.deviceId, out var link) || !link.Device.Connected)
            {
                error = "SendDataAsync: device " + data.deviceId + " is not connected";
                return false;
            }
            if (!SameUuid(data.serviceUuid, SimulatedBleDevice.Service)
                || !SameUuid(data.characteristicUuid, SimulatedBleDevice.WriteCharacteristic))
            {
                error = "SendDataAsync: characteristic " + data.characteristicUuid + " not found on " + data.deviceId;
                return false;
            }
            var bytes = new byte[data.size];
            Array.Copy(data.buf, bytes, data.size);
            link.Device.Receive(bytes);
            return true;
        }
    }

    /// <summary>The last error's text ("Ok" while none happened).</summary>
    public static void GetError(out ErrorMessage message)
    {
        lock (gate)
        {
            message = new ErrorMessage { msg = error };
        }
    }

    /// <summary>Drops the link to the device and the data it left unpolled.</summary>
    public static void Disconnect(string deviceId)
    {
        lock (gate)
        {
            if (links.TryGetValue(deviceId, out var link))
            {
                link.Device.Notified -= link.OnNotified;
                link.Device.Disconnect();
                links.Remove(deviceId);
            }
            dataQueue = new Queue<BLEData>(dataQueue.Where(d => d.deviceId != deviceId));
        }
    }

    /// <summary>Stops the scan, drops every link and all pending results, and clears the error.</summary>
    public static void Quit()
    {
        lock (gate)
        {
            foreach (var deviceId in links.Keys.ToList())
            {
                Disconnect(deviceId);
            }
            scanning = false;
            reported.Clear();
            deviceQueue.Clear();
            serviceQueue.Clear();
            characteristicQueue.Clear();
            dataQueue.Clear();
            error = "Ok";
        }
    }

    private static string DeviceId(SimulatedBleDevice device)
    {
        return "BluetoothLE#BluetoothLE" + AdapterAddress + "-" + device.Address.ToLowerInvariant();
    }

    private static SimulatedBleDevice FindNearby(string deviceId)
    {
        foreach (var nearby in SimulatedBleDevice.Nearby)
        {
            if (DeviceId(nearby) == deviceId)
            {
                return nearby;
            }
        }
        return null;
    }

    private static string Braced(string uuid)
    {
        return "{" + uuid + "}";
    }

    private static bool SameUuid(string braced, string uuid)
    {
        return string.Equals(braced, Braced(uuid), StringComparison.OrdinalIgnoreCase);
    }
}
