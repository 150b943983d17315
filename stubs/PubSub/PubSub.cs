// Stand-in for the PubSub package (an in-process publish/subscribe hub, not served here).
// Only the members the tray calls: Publish, Subscribe and Unsubscribe as extension methods on any object.
// A subscriber's handlers live as long as the subscriber does: once it is gone it receives nothing more.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PubSub.Extension
{
    public static class PubSubExtensions
    {
        private class Handler
        {
            public Type Type;
            public Delegate Action;
        }

        // The handlers hang off their subscriber without keeping it alive (handlers often capture it).
        private static readonly ConditionalWeakTable<object, List<Handler>> HandlersOf = new ConditionalWeakTable<object, List<Handler>>();
        private static readonly List<WeakReference> Subscribers = new List<WeakReference>();
        private static readonly object Lock = new object();

        /// <summary>Hands data to every handler subscribed to T or a type T derives from, on the caller's thread.</summary>
        public static void Publish<T>(this object obj, T data)
        {
            var actions = new List<Action<T>>();
            lock (Lock)
            {
                Subscribers.RemoveAll(s => !s.IsAlive);
                foreach (var subscriber in Subscribers.Select(s => s.Target).Where(s => s != null))
                {
                    if (HandlersOf.TryGetValue(subscriber, out var handlers))
                        actions.AddRange(handlers.Where(h => h.Type.IsAssignableFrom(typeof(T))).Select(h => (Action<T>)h.Action));
                }
            }

            foreach (var action in actions)
                action(data);
        }

        public static void Subscribe<T>(this object obj, Action<T> handler)
        {
            lock (Lock)
            {
                var handlers = HandlersOf.GetValue(obj, o =>
                {
                    Subscribers.Add(new WeakReference(o));
                    return new List<Handler>();
                });
                handlers.Add(new Handler { Type = typeof(T), Action = handler });
            }
        }

        /// <summary>Removes every handler this object subscribed.</summary>
        public static void Unsubscribe(this object obj)
        {
            lock (Lock)
            {
                HandlersOf.Remove(obj);
                Subscribers.RemoveAll(s => !s.IsAlive || ReferenceEquals(s.Target, obj));
            }
        }
    }
}
