// Stand-in for Unity's coroutine scheduler: Coroutine, YieldInstruction, WaitForSecondsRealtime and
// AsyncOperation. A yielded IEnumerator runs to its end before the outer one goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }
    }

    /// <summary>An operation that finishes off the main thread; a coroutine yielding it waits until isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private readonly ManualResetEventSlim finished = new ManualResetEventSlim(false);

        /// <summary>
        /// Only isDone is given here; Unity's AsyncOperation also has progress, priority,
        /// allowSceneActivation and a completed event.
        /// </summary>
        public bool isDone
        {
            get { return finished.IsSet; }
        }

        internal void Finish()
        {
            finished.Set();
        }

        internal void WaitReal(int milliseconds)
        {
            finished.Wait(milliseconds);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal int waitFrame;
        internal float waitUntil;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    internal static class Coroutines
    {
        /// <summary>How long a frame waits in real time for an unfinished AsyncOperation (HTTP).</summary>
        private const int RealWaitMilliseconds = 10000;

        private static readonly List<Coroutine> running = new List<Coroutine>();

        /// <summary>Runs the first step at once, as Unity does.</summary>
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            if (owner.destroyed)
            {
                coroutine.done = true;
                return coroutine;
            }
            running.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void ResumeAll()
        {
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (!coroutine.done && Ready(coroutine))
                {
                    Step(coroutine);
                }
            }
            running.RemoveAll(c => c.done);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in running)
            {
                if (ReferenceEquals(coroutine.owner, owner))
                {
                    coroutine.done = true;
                }
            }
        }

        internal static void Clear()
        {
            foreach (Coroutine coroutine in running)
            {
                coroutine.done = true;
            }
            running.Clear();
        }

        /// <summary>Every wait lasts at least until the next frame.</summary>
        private static bool Ready(Coroutine coroutine)
        {
            if (EngineStandIn.frameCount <= coroutine.waitFrame)
            {
                return false;
            }
            switch (coroutine.waitFor)
            {
                case WaitForSecondsRealtime _:
                    return Time.realtimeSinceStartup >= coroutine.waitUntil;
                case AsyncOperation operation:
                    if (!operation.isDone)
                    {
                        // Blocks the whole frame for up to RealWaitMilliseconds of real time,
                        // where Unity never stalls a frame for an AsyncOperation but checks it
                        // again on a later frame.
                        operation.WaitReal(RealWaitMilliseconds);
                    }
                    return operation.isDone;
                case Coroutine other:
                    return other.done;
                default:
                    return true;
            }
        }

        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.done)
            {
                IEnumerator top = coroutine.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    coroutine.done = true;
                    return;
                }
                if (!more)
                {
                    coroutine.stack.Pop();
                    if (coroutine.stack.Count == 0)
                    {
                        coroutine.done = true;
                    }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }
                coroutine.waitFor = yielded;
                coroutine.waitFrame = EngineStandIn.frameCount;
                if (yielded is WaitForSecondsRealtime wait)
                {
                    coroutine.waitUntil = Time.realtimeSinceStartup + wait.waitTime;
                }
                return;
            }
        }
    }
}
