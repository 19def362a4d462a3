// Stand-in for Unity's UnityEngine.Android.Permission and PermissionCallbacks. The permission
// dialog is answered by a stand-in user (host hooks Granted and SetUserAnswer); answers arrive on
// the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.Android
{
    /// <summary>Stand-in only: how the stand-in user answers a permission dialog.</summary>
    public enum PermissionAnswer
    {
        Grant,
        Deny,
        DenyAndDontAskAgain,
    }

    public class PermissionCallbacks
    {
        public event Action<string> PermissionGranted;
        public event Action<string> PermissionDenied;
        public event Action<string> PermissionDeniedAndDontAskAgain;

        internal void Answer(string permission, PermissionAnswer answer)
        {
            if (answer == PermissionAnswer.Grant)
            {
                PermissionGranted?.Invoke(permission);
            }
            else if (answer == PermissionAnswer.Deny)
            {
                PermissionDenied?.Invoke(permission);
            }
            else
            {
                PermissionDeniedAndDontAskAgain?.Invoke(permission);
            }
        }
    }

    public struct Permission
    {
        /// <summary>Stand-in only: the permissions granted so far; the host may pre-grant.</summary>
        public static readonly HashSet<string> Granted = new HashSet<string>();

        private static readonly Dictionary<string, PermissionAnswer> answers = new Dictionary<string, PermissionAnswer>();

        /// <summary>Stand-in only: the user's answer when asked for the permission (default Grant).</summary>
        public static void SetUserAnswer(string permission, PermissionAnswer answer)
        {
            lock (answers)
            {
                answers[permission] = answer;
            }
        }

        public static bool HasUserAuthorizedPermission(string permission)
        {
            lock (Granted)
            {
                return Granted.Contains(permission);
            }
        }

        public static void RequestUserPermission(string permission, PermissionCallbacks callbacks)
        {
            RequestUserPermissions(new[] { permission }, callbacks);
        }

        /// <summary>Shows the dialog: on the next frame, one callback per permission, in order.</summary>
        public static void RequestUserPermissions(string[] permissions, PermissionCallbacks callbacks)
        {
            string[] asked = (string[])permissions.Clone();
            EngineStandIn.Post(() =>
            {
                foreach (string permission in asked)
                {
                    PermissionAnswer answer = UserAnswer(permission);
                    if (answer == PermissionAnswer.Grant)
                    {
                        lock (Granted)
                        {
                            Granted.Add(permission);
                        }
                    }
                    callbacks?.Answer(permission, answer);
                }
            });
        }

        internal static void Reset()
        {
            lock (Granted)
            {
                Granted.Clear();
            }
            lock (answers)
            {
                answers.Clear();
            }
        }

        private static PermissionAnswer UserAnswer(string permission)
        {
            if (HasUserAuthorizedPermission(permission))
            {
                return PermissionAnswer.Grant;
            }
            lock (answers)
            {
                return answers.TryGetValue(permission, out PermissionAnswer answer) ? answer : PermissionAnswer.Grant;
            }
        }
    }
}
