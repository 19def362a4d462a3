// Stand-in for the ArduinoBluetoothAPI plug-in (the BLE plug-in the SDK uses on Android and iOS):
// BluetoothHelper, BluetoothHelperService, BluetoothHelperCharacteristic and BluetoothDevice, over
// the simulated BLE peripherals (Stubs.SimulatedBleDevice). Its events arrive on a later frame,
// through UnityEngine.EngineStandIn.Post, as the plug-in's do. Names of services and
// characteristics are the full lowercase UUIDs, or on iOS the short uppercase form ("FFF0") that
// CoreBluetooth gives for 16-bit UUIDs.
using System;
using System.Collections.Generic;
using System.Text;
using Stubs;
using UnityEngine;

namespace ArduinoBluetoothAPI
{
    public class BluetoothHelper
    {
        /// <summary>Read by GetNewInstance: a BLE instance, or a classic one that finds no BLE peripheral.</summary>
        public static bool BLE;

        public event Action<BluetoothHelper> OnConnected;
        public event Action<BluetoothHelper> OnConnectionFailed;
        public event Action<BluetoothHelper, LinkedList<BluetoothDevice>> OnScanEnded;
        public event Action<BluetoothHelper, byte[], BluetoothHelperCharacteristic> OnCharacteristicChanged;

        private readonly bool ble;
        private string deviceName;
        private string deviceAddress;
        private SimulatedBleDevice device;
        private Action<byte[]> notifyHandler;

        private BluetoothHelper(bool ble)
        {
            this.ble = ble;
        }

        public static BluetoothHelper GetNewInstance()
        {
            return new BluetoothHelper(BLE);
        }

        /// <summary>The scan ends on a later frame, listing the devices nearby then.</summary>
        public void ScanNearbyDevices()
        {
            EngineStandIn.Post(() =>
            {
                var found = new LinkedList<BluetoothDevice>();
                if (ble)
                {
                    foreach (var nearby in SimulatedBleDevice.Nearby)
                    {
                        found.AddLast(new BluetoothDevice(nearby.Name, nearby.Address));
                    }
                }
                OnScanEnded?.Invoke(this, found);
            });
        }

        public void setDeviceName(string name)
        {
            deviceName = name;
        }

        public void setDeviceAddress(string address)
        {
            deviceAddress = address;
        }

        /// <summary>
        /// Links on a later frame to the device chosen by address (or else by name); OnConnected,
        /// or OnConnectionFailed when no such device is in range or it takes no connection.
        /// </summary>
        public void Connect()
        {
            EngineStandIn.Post(() =>
            {
                var target = FindChosenDevice();
                if (target == null || !target.Connectable)
                {
                    OnConnectionFailed?.Invoke(this);
                    return;
                }
                device = target;
                device.Connect();
                OnConnected?.Invoke(this);
            });
        }

        public void Disconnect()
        {
            DropLink();
        }

        public List<BluetoothHelperService> getGattServices()
        {
            var services = new List<BluetoothHelperService>();
            if (device == null)
            {
                return services;
            }
            var serviceName = NameOf(SimulatedBleDevice.Service);
            var characteristics = new List<BluetoothHelperCharacteristic>();
            foreach (var uuid in new[] { SimulatedBleDevice.NotifyCharacteristic, SimulatedBleDevice.WriteCharacteristic })
            {
                var characteristic = new BluetoothHelperCharacteristic(NameOf(uuid));
                characteristic.setService(serviceName);
                characteristics.Add(characteristic);
            }
            services.Add(new BluetoothHelperService(serviceName, characteristics));
            return services;
        }

        /// <summary>
        /// For the notify characteristic: each packet the device sends arrives as
        /// OnCharacteristicChanged on a later frame, in order.
        /// </summary>
        public void Subscribe(BluetoothHelperCharacteristic characteristic)
        {
            if (device == null || notifyHandler != null
                || !IsCharacteristic(characteristic, SimulatedBleDevice.NotifyCharacteristic))
            {
                return;
            }
            var linked = device;
            notifyHandler = packet => EngineStandIn.Post(() =>
            {
                if (device == linked)
                {
                    OnCharacteristicChanged?.Invoke(this, packet, characteristic);
                }
            });
            linked.Notified += notifyHandler;
        }

        public void WriteCharacteristic(BluetoothHelperCharacteristic characteristic, string data)
        {
            WriteCharacteristic(characteristic, Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Hands the bytes to the device when they are for its write characteristic. A write on a
        /// link the device has dropped fails it: the link goes and OnConnectionFailed follows.
        /// </summary>
        public void WriteCharacteristic(BluetoothHelperCharacteristic characteristic, byte[] data)
        {
            if (device == null)
            {
                return;
            }
            if (!device.Connected)
            {
                DropLink();
                EngineStandIn.Post(() => OnConnectionFailed?.Invoke(this));
                return;
            }
            if (IsCharacteristic(characteristic, SimulatedBleDevice.WriteCharacteristic))
            {
                device.Receive((byte[])data.Clone());
            }
        }

        private SimulatedBleDevice FindChosenDevice()
        {
            if (!ble)
            {
                return null;
            }
            foreach (var nearby in SimulatedBleDevice.Nearby)
            {
                if (deviceAddress != null
                    ? string.Equals(nearby.Address, deviceAddress, StringComparison.OrdinalIgnoreCase)
                    : nearby.Name == deviceName)
                {
                    return nearby;
                }
            }
            return null;
        }

        private void DropLink()
        {
            if (device == null)
            {
                return;
            }
            if (notifyHandler != null)
            {
                device.Notified -= notifyHandler;
                notifyHandler = null;
            }
            device.Disconnect();
            device = null;
        }

        private static bool IsCharacteristic(BluetoothHelperCharacteristic characteristic, string uuid)
        {
            return string.Equals(characteristic.getName(), NameOf(uuid), StringComparison.OrdinalIgnoreCase)
                && string.Equals(characteristic.service, NameOf(SimulatedBleDevice.Service), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The name the plug-in reports for a UUID of the Bluetooth base.</summary>
        private static string NameOf(string uuid)
        {
            if (Application.platform == RuntimePlatform.IPhonePlayer)
            {
                return uuid.Substring(4, 4).ToUpperInvariant();
            }
            return uuid;
        }
    }

    public class BluetoothHelperService
    {
        private readonly string name;
        private readonly List<BluetoothHelperCharacteristic> characteristics;

        internal BluetoothHelperService(string name, List<BluetoothHelperCharacteristic> characteristics)
        {
            this.name = name;
            this.characteristics = characteristics;
        }

        public string getName()
        {
            return name;
        }

        public List<BluetoothHelperCharacteristic> getCharacteristics()
        {
            return characteristics;
        }
    }

    public class BluetoothHelperCharacteristic
    {
        private readonly string name;
        internal string service;

        public BluetoothHelperCharacteristic(string name)
        {
            this.name = name;
        }

        public void setService(string service)
        {
            this.service = service;
        }

        public string getName()
        {
            return name;
        }
    }

    public class BluetoothDevice
    {
        internal BluetoothDevice(string name, string address)
        {
            DeviceName = name;
            DeviceAddress = address;
        }

        public string DeviceName { get; }
        public string DeviceAddress { get; }
    }
}
