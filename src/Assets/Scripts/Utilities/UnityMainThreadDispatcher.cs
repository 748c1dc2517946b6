/*
 * Actions queued from any thread wait in a locked queue and run on the main thread in the
 * component's Update. Instance creates the host GameObject and component on its first call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Runs work queued from other threads on the main thread, each frame.
public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static UnityMainThreadDispatcher _instance;
    private readonly Queue<Action> _executionQueue = new Queue<Action>();

    public static UnityMainThreadDispatcher Instance()
    {
        if (_instance == null)
        {
            _instance = new GameObject(nameof(UnityMainThreadDispatcher)).AddComponent<UnityMainThreadDispatcher>();
        }
        return _instance;
    }

    public void Enqueue(Action action)
    {
        lock (_executionQueue)
        {
            _executionQueue.Enqueue(action);
        }
    }

    private void Update()
    {
        Action[] actions;
        lock (_executionQueue)
        {
            // The queue is copied and cleared under the lock, and the actions run outside it. An
            // action that enqueues more work therefore runs that work on the next frame, not in
            // this loop.
            actions = _executionQueue.ToArray();
            _executionQueue.Clear();
        }
        foreach (Action action in actions)
        {
            action.Invoke();
        }
    }
}
