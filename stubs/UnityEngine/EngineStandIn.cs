// Stand-in only (Unity has no such class): the host's frame loop for the engine stand-in. Each
// RunFrame advances the simulated clock and runs posted actions, Start, Update, coroutines and
// LateUpdate on the calling (main) thread.
using System;
using System.Collections.Generic;
using UnityEngine.Android;

namespace UnityEngine
{
    public static class EngineStandIn
    {
        private static readonly object postLock = new object();
        private static List<Action> posted = new List<Action>();
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        /// <summary>Number of frames run since start or Reset.</summary>
        internal static int frameCount;

        /// <summary>One frame: time advances, then posted actions, Start, Update, coroutines, LateUpdate.</summary>
        public static void RunFrame(float deltaTime = 0.02f)
        {
            frameCount++;
            Time.Advance(deltaTime);

            List<Action> actions;
            lock (postLock)
            {
                actions = posted;
                posted = new List<Action>();
            }
            foreach (Action action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }

            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.destroyed && !behaviour.started && behaviour.enabled)
                {
                    behaviour.started = true;
                    behaviour.CallScriptMethod("Start");
                }
            }
            RunMessage("Update");
            Coroutines.ResumeAll();
            RunMessage("LateUpdate");
        }

        /// <summary>Thread-safe: the action runs on the main thread at the start of the next frame.</summary>
        public static void Post(Action action)
        {
            lock (postLock)
            {
                posted.Add(action);
            }
        }

        public static void RunFrames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame(deltaTime);
            }
        }

        public static void RunFor(float seconds, float deltaTime = 0.02f)
        {
            RunFrames((int)Math.Ceiling(seconds / deltaTime - 1e-4), deltaTime);
        }

        /// <summary>Runs frames until the condition holds (checked before each frame) or maxSeconds of simulated time pass.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds = 30f, float deltaTime = 0.02f)
        {
            double elapsed = 0;
            while (!condition())
            {
                if (elapsed >= maxSeconds - 1e-4)
                {
                    return false;
                }
                RunFrame(deltaTime);
                elapsed += deltaTime;
            }
            return true;
        }

        /// <summary>Destroys every GameObject, drops posted actions and coroutines, and puts the engine state back to its start.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in gameObjects.ToArray())
            {
                Object.Destroy(gameObject);
            }
            gameObjects.Clear();
            behaviours.Clear();
            lock (postLock)
            {
                posted.Clear();
            }
            Coroutines.Clear();
            PlayerPrefs.Clear();
            Time.Reset();
            frameCount = 0;
            Application.platform = RuntimePlatform.LinuxPlayer;
            Permission.Reset();
        }

        internal static void Register(GameObject gameObject)
        {
            gameObjects.Add(gameObject);
        }

        internal static void Unregister(GameObject gameObject)
        {
            gameObjects.Remove(gameObject);
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
        }

        internal static void Unregister(MonoBehaviour behaviour)
        {
            behaviours.Remove(behaviour);
            Coroutines.StopAll(behaviour);
        }

        private static void RunMessage(string methodName)
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (!behaviour.destroyed && behaviour.started && behaviour.enabled)
                {
                    behaviour.CallScriptMethod(methodName);
                }
            }
        }
    }
}
