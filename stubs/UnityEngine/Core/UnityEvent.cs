// Stand-in for UnityEngine.Events.UnityEvent: runtime listeners called in order.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        /// <summary>
        /// Only listeners added through AddListener are called; Unity's Invoke also calls the
        /// persistent listeners set up in the Inspector.
        /// </summary>
        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray())
            {
                if (listener.Target is UnityEngine.Object target && target == null) continue;
                listener();
            }
        }
    }
}
