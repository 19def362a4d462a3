/*
 * Runs queued actions on the Unity main thread: any thread may post through Enqueue, and a single
 * persistent GameObject created by EnsureCreated drains the queue each frame in Update. The queue
 * is static, so actions posted before the object exists wait until its first Update. Each action's
 * exception is logged without stopping the rest of the queue.
 */
using UnityEngine;
using System;
using System.Collections.Concurrent;

/// <summary>
/// 确保回调在 Unity 主线程执行的调度器
/// BelraLio 使用的主线程的调度器
/// </summary>
public class MainThreadDispatcher : MonoBehaviour
{
    private static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
    private static MainThreadDispatcher _instance;

    // 在子系统注册阶段重置静态引用
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void InitOnLoad()
    {
        // 清空可能的旧引用
        _instance = null;   // 注意：不要 Destroy 旧对象，让其自然被销毁
                            // 这里不主动创建对象，等待后续有需要时通过 EnsureCreated 创建
    }

    public static void EnsureCreated()
    {
        // A later EnsureCreated after InitOnLoad has reset _instance creates a new object.
        if (_instance != null) return;

        GameObject go = new GameObject("MainThreadDispatcher");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<MainThreadDispatcher>();
    }

    public static void Enqueue(Action action)
    {
        if (action == null) return;
        // Safe to call from any thread, because the queue is concurrent.
        queue.Enqueue(action);
    }

    private void Update()
    {
        // 每帧处理队列中的全部回调
        while (queue.TryDequeue(out var action))
        {
            // Actions enqueued while the loop is running are also run in the same frame, since the
            // loop continues until the queue is empty.
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError($"[MainThreadDispatcher] action error: {e}");
            }
        }
    }
}
