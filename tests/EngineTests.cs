using System;
using System.IO;
using System.Threading;
using BelraLio;
using UnityEngine;
using Xunit;

namespace BelraLio.Tests
{
    public class EngineTests : EngineTest
    {
        /// <summary>
        /// Redirects Console.Out, or Console.Error when errors is set, to a buffer while the action
        /// runs. The finally block restores the old writer even if the action throws.
        /// </summary>
        private static string Capture(Action action, bool errors = false)
        {
            var writer = new StringWriter();
            var old = errors ? Console.Error : Console.Out;
            if (errors) Console.SetError(writer); else Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                if (errors) Console.SetError(old); else Console.SetOut(old);
            }
            return writer.ToString();
        }

        [Fact]
        public void DispatcherRunsActionsFromAnotherThreadOnTheNextFrameOnTheMainThread()
        {
            MainThreadDispatcher.EnsureCreated();
            // The second EnsureCreated call checks that creating the dispatcher again does no
            // harm.
            MainThreadDispatcher.EnsureCreated();
            int ranOn = -1, runs = 0;
            var worker = new Thread(() => MainThreadDispatcher.Enqueue(() => { ranOn = Environment.CurrentManagedThreadId; runs++; }));
            worker.Start();
            worker.Join();
            // The worker has finished, yet nothing has run, because queued actions wait for a
            // frame.
            Assert.Equal(0, runs);

            EngineStandIn.RunFrame();
            EngineStandIn.RunFrame();

            Assert.Equal(1, runs);
            Assert.Equal(Environment.CurrentManagedThreadId, ranOn);
        }

        [Fact]
        public void DispatcherLogsAFailingActionDropsNullAndStillRunsTheRest()
        {
            MainThreadDispatcher.EnsureCreated();
            bool ran = false;
            // The null entry is dropped and the throwing action is logged. The queue keeps going,
            // so the last action still runs in the same frame.
            MainThreadDispatcher.Enqueue(null);
            MainThreadDispatcher.Enqueue(() => throw new InvalidOperationException("broken"));
            MainThreadDispatcher.Enqueue(() => ran = true);

            var log = Capture(() => EngineStandIn.RunFrame(), errors: true);

            Assert.True(ran);
            Assert.Contains("[MainThreadDispatcher] action error", log);
            Assert.Contains("broken", log);
        }

        [Fact]
        public void LoggerWritesWithTheCallersTypeNameOnlyInDebugMode()
        {
            ValsaNiaLogger.isDebug = false;
            // With isDebug off, Log writes nothing.
            Assert.Equal("", Capture(() => ValsaNiaLogger.Log(this, "hidden")));

            ValsaNiaLogger.isDebug = true;
            // Messages are prefixed with the type name of the object passed in, and LogError
            // writes to the error stream.
            Assert.Contains("[EngineTests] shown", Capture(() => ValsaNiaLogger.LogWarning(this, "shown")));
            Assert.Contains("[EngineTests] failed", Capture(() => ValsaNiaLogger.LogError(this, "failed"), errors: true));
        }
    }
}
