// The host's part for the tests: a clean engine, phone and radio before and after each test, a
// bow connected through the facade, and the business server stand-in started once in-process.
using System;
using System.IO;
using System.Text.RegularExpressions;
using BelraLio;
using Stubs;
using Stubs.Android;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelraLio.Tests
{
    public abstract class EngineTest : IDisposable
    {
        protected EngineTest()
        {
            Clean();
        }

        public void Dispose()
        {
            Clean();
        }

        private static void Clean()
        {
            EngineStandIn.Reset();
            SimulatedBleDevice.ClearNearby();
            BuildVersion.SDK_INT = 31;
            BluetoothAdapter.Present = true;
            BluetoothAdapter.Enabled = true;
            ValsaNiaLogger.isDebug = false;
        }

        /// <summary>Puts a bow nearby on the platform and connects the facade to it.</summary>
        protected static (ValsaNiaHelper helper, SimulatedBleDevice bow) ConnectBow(
            RuntimePlatform platform = RuntimePlatform.Android, string name = "HOUYI Pro", string address = "AA:BB:CC:DD:EE:01")
        {
            Application.platform = platform;
            var bow = new SimulatedBleDevice(name, address).PutNearby();
            var helper = ValsaNiaHelper.GetInstance();
            helper.Connect("u", 1);
            Assert.True(EngineStandIn.RunUntil(() => helper.IsBluetoothModuleInited(), 10f));
            return (helper, bow);
        }
    }

    /// <summary>The business server stand-in, started once for every test that needs it.</summary>
    public static class LocalServer
    {
        private static readonly StringWriter output = new StringWriter();
        private static readonly BusinessServer.Server server = Start();

        private static BusinessServer.Server Start()
        {
            var s = new BusinessServer.Server();
            s.Output = TextWriter.Synchronized(output);
            s.Start();
            ValsaNiaNetwork.SetLocal("127.0.0.1");
            return s;
        }

        public static void Ensure()
        {
            Assert.NotNull(server);
        }

        /// <summary>The last code the server sent to the phone or mail address.</summary>
        public static int LastCode(string account)
        {
            var matches = Regex.Matches(output.ToString(), "to " + Regex.Escape(account) + @": code (\d+)");
            return int.Parse(matches[matches.Count - 1].Groups[1].Value);
        }

        /// <summary>Runs frames until the SDK's callback has given a value.</summary>
        public static T Await<T>(Action<Action<T>> call) where T : class
        {
            T result = null;
            call(r => result = r);
            Assert.True(EngineStandIn.RunUntil(() => result != null, 10f));
            return result;
        }
    }
}
