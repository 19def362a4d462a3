// The engine's part, as a game under Unity would play it: one simulated bow on an Android phone,
// the SDK's facade, a connection, the bow's MAC, some 9-axis packets and one infrared shot.
using System;
using BelraLio;
using Stubs;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        Application.platform = RuntimePlatform.Android;
        var bow = new SimulatedBleDevice("HOUYI Pro", "AA:BB:CC:DD:EE:01").PutNearby();
        ValsaNiaNetwork.SetLocal("127.0.0.1");

        var helper = ValsaNiaHelper.GetInstance();
        var rotation = Quaternion.identity;
        helper.OnBluetoothStatusChanged += (oldStatus, newStatus) => Console.WriteLine($"status: {oldStatus} -> {newStatus}");
        helper.OnBluetoothError += (error, message) => Console.WriteLine($"error: {error} {message}");
        helper.OnBluetoothModuleInited += () => Console.WriteLine("module inited");
        helper.OnRotationUpdate += r => rotation = r;
        helper.OnShooting += speed => Console.WriteLine($"shot: {speed:F1} m/s");
        helper.OnFunctionKeyPress += () => Console.WriteLine("function key");
        helper.OnBleDeviceState += (type, state) => Console.WriteLine($"device state: {type} {state}");

        helper.Connect("example", 1);
        EngineStandIn.RunUntil(() => helper.IsBluetoothModuleInited(), 30f);
        Console.WriteLine($"rotation sensor: {helper.StartRotationSensor()}, shooting sensor: {helper.StartShootingSensor()}");
        EngineStandIn.RunFor(0.5f);

        bow.Send("{AA:BB:CC:DD:EE:01}");
        EngineStandIn.RunFor(0.5f);
        Console.WriteLine($"mac: {helper.GetMacAddress()}");

        var pose = Quaternion.Euler(10, 30, 0);
        Console.WriteLine($"bow held at {pose.eulerAngles}, forward {pose * Vector3.forward}");
        for (int i = 0; i < 60; i++)
        {
            bow.Send(NineAxisPacket.Encode(pose, Vector3.zero, 1000 + i * 20));
            EngineStandIn.RunFrame();
            if (i % 20 == 19)
                Console.WriteLine($"rotation: {rotation.eulerAngles}, forward {rotation * Vector3.forward}");
        }

        // Times 5 and 5 tenths of a millisecond over the 5 cm gap; the last byte is the checksum.
        bow.Send(0x5B, 1, 5, 5, (byte)(0x5B + 1 + 5 + 5));
        EngineStandIn.RunFor(0.5f);

        helper.Disconnect();
        EngineStandIn.RunFrames(2);
        Console.WriteLine($"sent to the bow: {string.Join(" ", bow.WrittenTexts())}");
    }
}
