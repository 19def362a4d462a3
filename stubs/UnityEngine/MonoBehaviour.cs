// Stand-in for Unity's UnityEngine.MonoBehaviour: finds Awake/Start/Update/LateUpdate/OnDestroy
// (public or not) by reflection as Unity does, and starts coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Coroutines.Start(this, routine);
        }

        internal void Awaken()
        {
            // Awake runs here as soon as the component is added, with no check that the game
            // object is active; Unity calls Awake only once the game object is active.
            CallScriptMethod("Awake");
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            EngineStandIn.Unregister(this);
            CallScriptMethod("OnDestroy");
        }

        /// <summary>Calls the named parameterless method if the script has one; an exception is logged, as Unity does.</summary>
        internal void CallScriptMethod(string methodName)
        {
            MethodInfo method = Find(GetType(), methodName);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        private static MethodInfo Find(Type type, string methodName)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, methodName), out MethodInfo found))
                {
                    return found;
                }
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(methodName, flags, null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        break;
                    }
                }
                messages[(type, methodName)] = found;
                return found;
            }
        }
    }
}
