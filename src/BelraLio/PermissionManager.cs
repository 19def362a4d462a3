/*
 * Wraps Unity's Android runtime permission API for a single permission and maps each outcome
 * (granted, denied, or denied with don't ask again) to an optional callback. A permission that is
 * already granted calls back at once without showing a dialog. Has only checks the current grant
 * and never requests.
 */
using UnityEngine;
using UnityEngine.Android;

namespace BelraLio
{
    public static class PermissionManager
    {
        public static void Request(
            string permission,
            System.Action onGranted,
            System.Action onDenied = null,
            System.Action onDontAsk = null
        )
        {
            // 若已获得权限，直接回调，不弹窗
            if (Permission.HasUserAuthorizedPermission(permission))
            {
                Debug.Log($"[Permission] Already Granted: {permission}");
                // Runs synchronously on the caller's thread, before Request returns.
                onGranted?.Invoke();
                return;
            }

            Debug.Log($"[Permission] Request: {permission}");

            // A fresh callbacks object for each request, so handlers from earlier requests are not
            // triggered again.
            var callbacks = new PermissionCallbacks();

            callbacks.PermissionGranted += (p) =>
            {
                Debug.Log($"[Permission] Granted: {p}");
                onGranted?.Invoke();
            };

            callbacks.PermissionDenied += (p) =>
            {
                Debug.Log($"[Permission] Denied: {p}");
                onDenied?.Invoke();
            };

            callbacks.PermissionDeniedAndDontAskAgain += (p) =>
            {
                Debug.Log($"[Permission] DontAskAgain: {p}");
                onDontAsk?.Invoke();
            };

            // Outcome callbacks arrive later, after the user answers the system dialog.
            Permission.RequestUserPermission(permission, callbacks);
        }

        public static bool Has(string permission)
        {
            return Permission.HasUserAuthorizedPermission(permission);
        }
    }
}
