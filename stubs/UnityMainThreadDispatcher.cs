// Stand-in for PimDeWitte's UnityMainThreadDispatcher. It is NOT the real library: a MonoBehaviour
// the scene holds; other threads Enqueue actions and its Update runs them, in order, on the frame
// loop's thread.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PimDeWitte.UnityMainThreadDispatcher
{
    public class UnityMainThreadDispatcher : MonoBehaviour
    {
        static UnityMainThreadDispatcher instance;

        readonly Queue<Action> queue = new Queue<Action>();

        /// <summary>The dispatcher in the scene; throws when there is none.</summary>
        public static UnityMainThreadDispatcher Instance()
        {
            UnityMainThreadDispatcher current = instance;
            if (current == null)
                throw new InvalidOperationException("No UnityMainThreadDispatcher in the scene: add one to a GameObject.");
            return current;
        }

        /// <summary>Safe from any thread; the action runs in a later Update.</summary>
        public void Enqueue(Action action)
        {
            lock (queue) queue.Enqueue(action);
        }

        void Awake()
        {
            instance = this;
        }

        void OnDestroy()
        {
            if (ReferenceEquals(instance, this)) instance = null;
        }

        // Runs what was queued before this frame's Update; what those actions enqueue waits a frame.
        void Update()
        {
            Action[] actions;
            lock (queue)
            {
                actions = queue.ToArray();
                queue.Clear();
            }
            foreach (Action action in actions) Engine.Safely(action);
        }
    }
}
