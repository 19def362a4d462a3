/*
 * Writes messages prefixed with the context's runtime type name, e.g. "[ShootChecker_SDK] msg", to
 * the Unity console; each method returns without logging while isDebug is false, errors included.
 */
using UnityEngine;

namespace BelraLio
{
    public class ValsaNiaLogger
    {
        /// <summary>
        /// 调试模式
        /// </summary>
        public static bool isDebug = false;

        public static void Log(object context, string message)
        {
            if (!isDebug) return;
            // A null context throws here.
            Debug.Log($"[{context.GetType().Name}] {message}");
        }

        public static void LogWarning(object context, string message)
        {
            if (!isDebug) return;
            Debug.LogWarning($"[{context.GetType().Name}] {message}");
        }

        public static void LogError(object context, string message)
        {
            if (!isDebug) return;
            Debug.LogError($"[{context.GetType().Name}] {message}");
        }
    }
}
