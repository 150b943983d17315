// Stand-in for the PubSub package (an in-process publish/subscribe hub, not served here).
// Only the members the tray calls: Publish, Subscribe and Unsubscribe as extension methods on any object.
// Subscribers are held weakly, as the package does, so a subscriber that is gone no longer receives messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PubSub.Extension
{
    public static class PubSubExtensions
    {
        private class Handler
        {
            public WeakReference Sender;
            public Type Type;
            public Delegate Action;
        }

        private static readonly List<Handler> Handlers = new List<Handler>();

        /// <summary>Hands data to every live handler subscribed to T or a type T derives from, on the caller's thread.</summary>
        public static void Publish<T>(this object obj, T data)
        {
            List<Handler> handlers;
            lock (Handlers)
            {
                Handlers.RemoveAll(h => !h.Sender.IsAlive);
                handlers = Handlers.Where(h => h.Type.IsAssignableFrom(typeof(T))).ToList();
            }

            foreach (var handler in handlers)
                ((Action<T>)handler.Action)(data);
        }

        public static void Subscribe<T>(this object obj, Action<T> handler)
        {
            lock (Handlers)
                Handlers.Add(new Handler { Sender = new WeakReference(obj), Type = typeof(T), Action = handler });
        }

        /// <summary>Removes every handler this object subscribed.</summary>
        public static void Unsubscribe(this object obj)
        {
            lock (Handlers)
                Handlers.RemoveAll(h => !h.Sender.IsAlive || ReferenceEquals(h.Sender.Target, obj));
        }
    }
}
