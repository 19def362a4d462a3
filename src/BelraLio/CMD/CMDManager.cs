/*
 * Bridges Unity and a Java BLE plugin: scanning, connecting, writing commands and receiving
 * notifications go through JNI calls and AndroidJavaProxy callbacks. Connection and scan callbacks
 * are forwarded straight to this class's events. Notify data takes a longer path: the Java
 * callback splits a merged byte array into length-prefixed packets and queues them, a background
 * worker thread drains the queue, and each packet is posted to MainThreadDispatcher, which raises
 * OnCMDBLENotify during a frame Update. Scanning and connecting first check the Android runtime
 * permissions and request any that are missing, one at a time.
 */
using UnityEngine;
using UnityEngine.Android;
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading;

namespace BelraLio.CMD
{
    /// <summary>
    /// The numeric values must match the integer "code" field on the Java state object, because
    /// onScanFailed casts that integer directly to this enum.
    /// </summary>
    public enum CMDScanState
    {
        SUCCESS = 0,
        TIMEOUT = 1,
        USER_CANCEL = 2,
        DEVICE_NULL = 3,
        DATA_NULL = 4,
        UNKNOWN_ERROR = 5,
        DOUBLE_TAP_EXIT = 6,
        CMDDenied = 7,
        CMDDontAsk = 8
    }

    /// <summary>
    /// BLE 扫描器 Java 回调代理
    /// </summary>
    public class CMDScannerCallbackProxy : AndroidJavaProxy
    {
        public Action<string, string> OnDeviceFoundEvent;
        public Action<CMDScanState, string> OnScanFailedEvent;

        public CMDScannerCallbackProxy() : base("com.ble.mycdmmanager.CMDScannerCallback") { }

        /// <summary>
        /// The Java side calls these private methods by name through AndroidJavaProxy, so their
        /// names and signatures must match the Java callback interface.
        /// </summary>
        private void onDeviceFound(string name, string address)
        {
            OnDeviceFoundEvent?.Invoke(name, address);
        }

        private void onScanFailed(AndroidJavaObject state, string error)
        {
            int codeInt = state.Get<int>("code");
            // The cast does not validate the value, so a code outside 0–8 becomes an unnamed enum
            // value and is passed on as is.
            CMDScanState enumState = (CMDScanState)codeInt;
            OnScanFailedEvent?.Invoke(enumState, error);
        }
    }

    /// <summary>
    /// The constructor hooks these four actions; only notify data is queued, while the other three
    /// are forwarded without going through the dispatcher.
    /// </summary>
    public class CMDBleCallbackProxy : AndroidJavaProxy
    {
        public Action OnBLEConnectedEvent;
        public Action OnBLEDisconnectedEvent;
        public Action OnBLEReadyEvent;
        public Action<byte[]> OnBLENotifyEvent;

        public CMDBleCallbackProxy() : base("com.ble.mycdmmanager.CMDBleCallback") { }

        private void onBLEConnected() => OnBLEConnectedEvent?.Invoke();
        private void onBLEDisconnected() => OnBLEDisconnectedEvent?.Invoke();
        private void onBLEReady() => OnBLEReadyEvent?.Invoke();
        private void onBLENotify(byte[] data) => OnBLENotifyEvent?.Invoke(data);
    }

    /// <summary>
    /// CMDManager: 只负责 Java 插件交互。
    ///  - 所有 JNI 接收的 notify bytes 会先入队（notifyQueue）
    ///  - CMDManager 内部线程异步消费
    ///  - 最后通过 MainThreadDispatcher 作为 core 的共同调度器派发到 Unity 主线程触发 OnCMDBLENotify
    ///  </summary>
    public class CMDManager
    {
        private CMDScannerCallbackProxy scannerProxy;
        private CMDBleCallbackProxy bleCallbackProxy;
        private AndroidJavaObject unityActivity;
        private AndroidJavaClass bleManagerClass;
        private AndroidJavaObject bleManagerInst;
        private AndroidJavaClass transparentProxyActivityClass;


        // 扫描 / 连接 / 基本事件
        public event Action<string, string> OnCMDDeviceFound;     // name, mac
        public event Action<CMDScanState, string> OnCMDScanFailed; // state, reason
        public event Action OnCMDBLEConnected;
        public event Action OnCMDBLEDisconnected;
        public event Action OnCMDBLEReady;

        // 原始 notify 事件（CMDManager 内部处理并在统一调度器上派发）
        public event Action<byte[]> OnCMDBLENotify;

        // 安卓权限请求事件的状态回调
        public event Action<string> OnPermissionDenied;
        public event Action<string> OnPermissionDontAsk;

        /// <summary>
        /// Holds the pattern from the most recent StartScan; the deferred scan reads it when
        /// permissions are finally granted.
        /// </summary>
        private string pendingScanPattern = null;

        /// <summary>
        /// Used when SDK_INT is 31 or higher; older versions need only fine location, as chosen in
        /// GetRequiredPermissions.
        /// </summary>
        private readonly string[] BLE_PERMISSIONS_31 = new string[]
        {
            "android.permission.BLUETOOTH_SCAN",
            "android.permission.BLUETOOTH_CONNECT",
        };

        private readonly string[] BLE_PERMISSIONS = new string[]
        {
            "android.permission.ACCESS_FINE_LOCATION"
        };

        // ------------------------
        // 通知队列 & 异步消费线程
        // ------------------------
        // JNI 回调快速把字节数组 enqueue，然后返回，避免阻塞 BLE 栈
        private readonly ConcurrentQueue<byte[]> notifyQueue = new ConcurrentQueue<byte[]>();

        // 事件唤醒，最小化忙等待
        private readonly AutoResetEvent notifyEvent = new AutoResetEvent(false);

        // Worker 线程
        private Thread notifyWorker;
        /// <summary>
        /// Shared by the worker thread and the thread that calls StopNotifyWorker; volatile keeps
        /// the worker loop from reading a stale value.
        /// </summary>
        private volatile bool notifyWorkerRunning = false;

        // 限制主线程调度频率的间隔（ms）
        // 默认 0（即每个 packet 都投递）
        private readonly int dispatchIntervalMs = 0;
        /// <summary>
        /// Only DispatchToMainThreadWithThrottle reads and writes this, in Unix milliseconds.
        /// </summary>
        private long lastDispatchTime = 0;

        /// <summary>
        /// The order matters: the dispatcher object and the worker thread exist before the callback
        /// is registered with Java, so a notify that arrives immediately has a consumer and a
        /// main-thread target.
        /// </summary>
        public CMDManager()
        {
            unityActivity = new AndroidJavaClass("com.unity3d.player.UnityPlayer").GetStatic<AndroidJavaObject>("currentActivity");
            bleManagerInst = new AndroidJavaObject(
                "com.ble.mycdmmanager.CMDBleManager",
                unityActivity
            );
            transparentProxyActivityClass = new AndroidJavaClass("com.ble.mycdmmanager.CMDTransparentProxyActivity");

            // CMD 插件内部各种回调
            bleCallbackProxy = new CMDBleCallbackProxy();
            bleCallbackProxy.OnBLEConnectedEvent += () =>
            {
                OnCMDBLEConnected?.Invoke();
            };

            bleCallbackProxy.OnBLEDisconnectedEvent += () =>
            {
                OnCMDBLEDisconnected?.Invoke();
            };

            bleCallbackProxy.OnBLEReadyEvent += () =>
            {
                OnCMDBLEReady?.Invoke();
            };

            // The Java side may merge several notifications into one array, each prefixed by a
            // two-byte length; this handler splits them and queues each one.
            bleCallbackProxy.OnBLENotifyEvent += (byte[] mergedDataObj) =>
            {
                // -------------------------
                // 1. 判定是否是有效 byte[]
                // -------------------------
                if (!(mergedDataObj is byte[] byteArray))
                {
                    // The pattern check fails only for null here, so a null array is logged and
                    // dropped.
                    Debug.LogError($"[CMDManager] JNI 回调期望一个数组，但接收到: {mergedDataObj?.GetType()}");
                    return;
                }

                // -------------------------
                // 2. 拷贝到 Unity byte[]
                // -------------------------
                int total = byteArray.Length;
                byte[] allData = new byte[total];
                // The copy decouples the parsed packets from the array handed over by the JNI
                // callback.
                Buffer.BlockCopy(byteArray, 0, allData, 0, total);

                // -------------------------
                // 3. 拆包（支持多条 notify）
                // -------------------------
                int offset = 0;
                // Example: bytes 03 00 AA BB CC 01 00 DD on a little-endian device give packets
                // [AA BB CC] and [DD]; a single trailing byte is ignored because it cannot hold a
                // length.
                while (offset + 2 <= allData.Length)
                {
                    // BitConverter reads in the platform's byte order, so the Java side's prefix
                    // must use that same order.
                    ushort packetLength = BitConverter.ToUInt16(allData, offset);
                    offset += 2;

                    // 防止长度溢出
                    if (offset + packetLength > allData.Length)
                    {
                        // Stops the whole loop, so this packet and anything after it in the merged
                        // array are dropped, while earlier packets stay queued.
                        Debug.LogWarning("[CMDManager] 数据长度超出合并数组范围");
                        break;
                    }

                    // 单条 notify 包
                    byte[] singlePacket = new byte[packetLength];
                    Array.Copy(allData, offset, singlePacket, 0, packetLength);
                    offset += packetLength;

                    // 入队给逻辑层处理
                    EnqueueNotify(singlePacket);
                }
            };

            // Must run on the Unity main thread, because it creates a GameObject.
            MainThreadDispatcher.EnsureCreated();

            // 启动 CMD 独立消费线程（处理调度）
            StartNotifyWorker();

            // Java 注册回调 并通知 CMD 事件监听器
            bleManagerInst.Call("setCmdBleCallback", bleCallbackProxy);
        }

        // ------------------------
        // 对外 API
        // ------------------------

        public void SetUUIDs(string service, string write, string notify)
        {
            // Forwards the service, write and notify characteristic UUID strings unchanged to the
            // Java manager.
            bleManagerInst.Call("setUUIDs", service, write, notify);
        }

        /// <summary>
        /// Example: SDK_INT 33 selects the scan and connect permissions; SDK_INT 30 selects fine
        /// location.
        /// </summary>
        private string[] GetRequiredPermissions() =>
            GetAndroidSDKInt() >= 31 ? BLE_PERMISSIONS_31 : BLE_PERMISSIONS;

        private bool CheckAllBLEPermissions()
        {
            foreach (var p in GetRequiredPermissions())
                if (!Permission.HasUserAuthorizedPermission(p)) return false;
            return true;
        }

        /// <summary>
        /// Reads Build.VERSION.SDK_INT through JNI, and the using block disposes the Java class
        /// reference.
        /// </summary>
        private int GetAndroidSDKInt()
        {
            using (var version = new AndroidJavaClass("android.os.Build$VERSION"))
                return version.GetStatic<int>("SDK_INT");
        }

        private void RequestAllPermissions(Action onAllGranted)
        {
            string[] perms = GetRequiredPermissions();
            RequestPermissionRecursive(perms, 0, onAllGranted);
        }

        /// <summary>
        /// Requests permissions one after another: each grant callback recurses with index + 1, and
        /// once index passes the end onAllGranted runs. An empty array runs onAllGranted at once.
        /// </summary>
        private void RequestPermissionRecursive(string[] perms, int index, Action onAllGranted)
        {
            if (index >= perms.Length)
            {
                onAllGranted?.Invoke();
                return;
            }

            string permission = perms[index];

            // A permission that is already granted calls onGranted synchronously, so the recursion
            // can run entirely on the current call stack.
            PermissionManager.Request(
                permission,
                onGranted: () => RequestPermissionRecursive(perms, index + 1, onAllGranted),
                onDenied: () =>
                {
                    Debug.LogError($"[CMDManager] 权限被拒绝：{permission}");
                    // A denial ends the chain: onAllGranted never runs, and only the permission
                    // that was refused is reported.
                    OnPermissionDenied?.Invoke(permission);
                },
                onDontAsk: () =>
                {
                    Debug.LogError($"[CMDManager] 权限永久拒绝：{permission}");
                    OnPermissionDontAsk?.Invoke(permission);
                }
            );
        }

        /// <summary>
        /// When all permissions are present, doWork runs synchronously; otherwise it runs later
        /// from a permission callback, or never if any request is refused.
        /// </summary>
        private void EnsureBLEPermissionThen(Action doWork)
        {
            if (CheckAllBLEPermissions())
            {
                doWork?.Invoke();
                return;
            } 

            RequestAllPermissions(() =>
            {
                doWork?.Invoke();
            });
        }

        public void StartScan(string pattern)
        {
            // Stored in a field rather than captured, so if StartScan is called again before
            // permissions are granted, the deferred scan uses the newest pattern.
            pendingScanPattern = pattern;

            EnsureBLEPermissionThen(() =>
            {
                LaunchTransparentProxyScan(pendingScanPattern);
            });
        }

        private void LaunchTransparentProxyScan(string pattern)
        {
            
            // 创建 Java 回调
            scannerProxy = new CMDScannerCallbackProxy();
            // A new proxy is made on each scan, and assignment with = replaces any earlier
            // handlers instead of adding to them.
            scannerProxy.OnDeviceFoundEvent = (name, mac) =>
            {
                OnCMDDeviceFound?.Invoke(name, mac);
            };
            scannerProxy.OnScanFailedEvent = (state, reason) =>
            {
                OnCMDScanFailed?.Invoke(state, reason);
            };
            
            // The Java activity picks up the callback from this static field, so the field is set
            // before the activity is started.
            transparentProxyActivityClass.SetStatic("globalCMDScannerCallback", scannerProxy);
            
            AndroidJavaObject intent = new AndroidJavaObject(
                "android.content.Intent",
                unityActivity,
                new AndroidJavaClass("com.ble.mycdmmanager.CMDTransparentProxyActivity")
            );
            // putExtra returns the Intent, which is why Call is typed to AndroidJavaObject; the
            // pattern travels to the activity under the key "pattern".
            intent.Call<AndroidJavaObject>("putExtra", "pattern", pattern);
            unityActivity.Call("startActivity", intent);
        }

        /// <summary>
        /// Returns false for a null or empty mac, and also when permissions must first be
        /// requested, because the connect then runs after this method has already returned.
        /// </summary>
        public bool ConnectMac(string mac)
        {
            if (string.IsNullOrEmpty(mac))
                return false;

            bool result = false;

            EnsureBLEPermissionThen(() =>
            {
                // Runs at once only when permissions are already present; in that case result
                // holds the Java connectMac return value.
                result = bleManagerInst.Call<bool>("connectMac", mac);
            });

            return result;
        }

        public void Disconnect()
        {
            try
            {
                bleManagerInst.Call("disconnect");
                // Done after the native disconnect so queued packets from the old link are not
                // delivered; actions already posted to MainThreadDispatcher still run.
                ClearNotifyQueue(); // 清空队列，防止旧数据遗留
                ValsaNiaLogger.Log(this, "[CMDManager] Disconnect called (OK)");
            }
            catch (Exception e)
            {
                ValsaNiaLogger.LogError(this, "[CMDManager] Disconnect error: " + e);
            }
        }

        public void Cleanup()
        {
            try
            {
                // Stops the worker before clearing the queue so no packet is taken mid-clear;
                // StartNotifyWorker runs only in the constructor, so after Cleanup queued notifies
                // are no longer consumed.
                ValsaNiaLogger.Log(this, $"[CMDManager] <Disconnect> begin");
                // 停止后台线程
                StopNotifyWorker();

                // 清空队列
                ClearNotifyQueue();

                // 调用 CMD 原生断开
                bleManagerInst.Call("disconnect");

                ValsaNiaLogger.Log(this, "[CMDManager] Cleanup done");
            }
            catch (Exception e)
            {
                ValsaNiaLogger.LogError(this, "[CMDManager] Cleanup error: " + e);
            }
        }


        /// <summary>
        /// 发送指令（正则判断格式）
        /// </summary>
        public bool SendCommand(string text)
        {
            // Null, empty or whitespace-only text is rejected before any Java call.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            bool result;

            // Text made only of two-digit hex pairs, optionally separated by whitespace (such as
            // "0A 1b"), is sent as bytes; anything else, such as "AB C", is sent as a string.
            if (Regex.IsMatch(text, @"^([0-9A-Fa-f]{2}\s*)+$"))
            {
                // The regex guarantees an even count of hex digits, so parsing cannot leave an odd
                // digit behind.
                byte[] bytes = ParseHexString(text);
                result = WriteBytes(bytes);
            }
            else
            {
                result = WriteString(text);
            }

            if (!result)
            {
                ValsaNiaLogger.LogError(this, "[CMDManager] Send failed, BLE not ready");
                return false;
            }

            ValsaNiaLogger.Log(this, "[CMDManager] Sent: " + text);
            return true;
        }

        public bool WriteString(string str)   // 字符串
        {
            try
            {
                return bleManagerInst.Call<bool>("writeString", str);
            }
            catch (Exception e)
            {
                ValsaNiaLogger.LogError(this, "[CMDManager] writeString error: " + e);
                return false;
            }
        }

        public bool WriteBytes(byte[] bytes)   // byte[]
        {
            try
            {
                return bleManagerInst.Call<bool>("writeBytes", bytes);
            }
            catch (Exception e)
            {
                ValsaNiaLogger.LogError(this, "[CMDManager] writeBytes error: " + e);
                return false;
            }
        }

        private byte[] ParseHexString(string hex)
        {
            try
            {
                // Example: "0A 1b" becomes "0A1b", giving a 2-byte array { 0x0A, 0x1B }; any parse
                // exception returns null.
                string compact = Regex.Replace(hex, @"\s+", "");
                byte[] res = new byte[compact.Length / 2];
                for (int i = 0; i < res.Length; i++)
                {
                    res[i] = Convert.ToByte(compact.Substring(i * 2, 2), 16);
                }
                return res;
            }
            catch
            {
                return null;
            }
        }

        // ------------------------
        // 内部：notify 队列与独立线程逻辑
        // ------------------------

        // 把 JNI 回来的 raw bytes 安全入队（仅负责快速拷贝指针/引用入队）
        internal void EnqueueNotify(byte[] data)
        {
            // Called from the JNI callback thread; the queue is concurrent, so no lock is needed
            // against the worker.
            if (data == null) return;
            // 直接入队。即便 JNI 结束后此 byte[] 被回收，只要入队时我们保存了引用（不是直接指向 native buffer），就安全。
            notifyQueue.Enqueue(data);
            // Wakes the worker if it is blocked in WaitOne, so the packet is handled without
            // waiting out the 50 ms timeout.
            notifyEvent.Set();
        }

        // 启动 worker
        private void StartNotifyWorker()
        {
            // Guards against starting a second worker while one is already running.
            if (notifyWorkerRunning) return;
            notifyWorkerRunning = true;
            notifyWorker = new Thread(NotifyWorkerLoop)
            {
                IsBackground = true,
                Name = "CMDManager-NotifyWorker",
                Priority = System.Threading.ThreadPriority.AboveNormal // 可选
            };
            notifyWorker.Start();
        }

        // 停止 worker & 唤醒
        private void StopNotifyWorker()
        {
            // Clearing the flag and then signalling the event makes a waiting worker wake and see
            // the flag; Join waits at most 500 ms, and the reference is dropped even if the thread
            // has not finished.
            notifyWorkerRunning = false;
            notifyEvent.Set();
            try { notifyWorker?.Join(500); } catch { }
            notifyWorker = null;
        }

        private void ClearNotifyQueue()
        {
            // Discards everything currently queued; packets enqueued concurrently after the loop
            // empties the queue remain.
            while (notifyQueue.TryDequeue(out _)) { }
            ValsaNiaLogger.Log(this, "[CMDManager] NotifyQueue cleared");
        }

        // Worker 主循环（消费队列、向主线程调度）
        private void NotifyWorkerLoop()
        {
            // The flag is checked only here, so a drain already in progress finishes emptying the
            // queue before a stop takes effect.
            while (notifyWorkerRunning)
            {
                try
                {
                    // 等待信号或定期检查（保证能捕获停止信号）
                    // 当队列有数据或 loop 需要退出时被唤醒
                    if (!notifyQueue.TryDequeue(out var rawBytes))
                    {
                        // timeout 50ms： 尽量降低调度延迟，同时避免忙等待
                        notifyEvent.WaitOne(50);
                        // Returns to the flag check after either a signal or the timeout, so the
                        // worker exits within about 50 ms of a stop even without a signal.
                        continue;
                    }

                    // 直接透传 raw 数据到逻辑层
                    ProcessNotifyBackground(rawBytes);

                    // 再从队列中批量取出以减少线程上下文切换（drain）
                    while (notifyQueue.TryDequeue(out rawBytes))
                    {
                        // Drains the rest of the queue in one pass, so a burst of packets needs
                        // only one wake-up.
                        ProcessNotifyBackground(rawBytes);
                    }
                }
                catch (Exception e)
                {
                    // Any exception is logged and the loop continues, keeping the worker alive.
                    Debug.LogError("[CMDManager] NotifyWorkerLoop error: " + e);
                    // 继续下一个循环，避免 worker 崩掉
                }
            }
        }

        // 后台线程中把消息调度回主线程
        private void ProcessNotifyBackground(byte[] bytes)
        {
            // Each packet becomes its own main-thread action, and all subscribers receive the same
            // array instance.
            MainThreadDispatcher.Enqueue(() => {OnCMDBLENotify?.Invoke(bytes);});
        }

        /// <summary>
        ///  向主线程分发以使用最终数据
        /// </summary>
        /// <param name="processed"></param>
        private void DispatchToMainThreadWithThrottle(byte[] processed)
        {
            // Example: with dispatchIntervalMs 0, now − lastDispatchTime is never below 0 for a
            // non-decreasing clock, so no packet is dropped; with 20, a call 5 ms after the
            // previous one is discarded.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - lastDispatchTime < dispatchIntervalMs)
                return;   // 直接丢弃当次调度

            lastDispatchTime = now;

            // The timestamp is updated before posting, so the interval is measured between calls
            // that are accepted, not between deliveries on the main thread.
            MainThreadDispatcher.Enqueue(() =>
            {
                OnCMDBLENotify?.Invoke(processed);
            });
        }


    }
}
