// Stands in for the publisher SDK's application core (AsmodeeNet.Foundation): the CoreApplication singleton that
// holds the cross-promo AnalyticsManager (the game's own, in src) and the EventManager that delivers queued events
// on the frame loop, and the SDK's logger (AsmoLogger), which writes to the engine log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AsmodeeNet.Foundation
{
    /// <summary>
    /// The SDK's root object, with its managers as components on the same object: the one a scene holds, else
    /// one made on first use.
    /// </summary>
    public class CoreApplication : MonoBehaviour
    {
        private static CoreApplication instance;

        public static CoreApplication Instance
        {
            get
            {
                if (instance == null)
                {
                    new GameObject("CoreApplication", typeof(RentaBex.CrossPromo.Plugin.Manager.AnalyticsManager), typeof(EventManager), typeof(CoreApplication));
                }
                return instance;
            }
        }

        public RentaBex.CrossPromo.Plugin.Manager.AnalyticsManager AnalyticsManager { get; private set; }

        public EventManager EventManager { get; private set; }

        void Awake()
        {
            instance = this;
            AnalyticsManager = GetComponent<RentaBex.CrossPromo.Plugin.Manager.AnalyticsManager>();
            EventManager = GetComponent<EventManager>();
        }
    }

    /// <summary>Runs queued events in their order on the next frames, on the frame loop's thread.</summary>
    public class EventManager : MonoBehaviour
    {
        private readonly Queue<Action> queue = new Queue<Action>();

        public void QueueEvent<T>(Action<T> handler, T item)
        {
            queue.Enqueue(() => handler(item));
        }

        void Update()
        {
            for (int n = queue.Count; n > 0; n--)
            {
                queue.Dequeue()();
            }
        }
    }

    public static class AsmoLogger
    {
        public static void Debug(string module, string message, Hashtable data = null)
        {
            string details = data == null ? "" : " " + string.Join(", ", data.Keys.Cast<object>().Select(k => k + "=" + data[k]));
            UnityEngine.Debug.Log("[" + module + "] " + message + details);
        }
    }
}
