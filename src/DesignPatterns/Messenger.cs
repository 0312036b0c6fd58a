/*
 * Passes each broadcast message to the listeners registered for its exact runtime type, so a
 * subclass message never reaches base-type listeners. The table is locked for adds and lookups.
 * Handlers then run outside the lock, on the broadcasting thread, from the delegate taken during
 * the lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DesignPatterns
{
    public class Messenger : MonoBehaviour
    {
        private readonly Dictionary<Type, Action<Message>> listeners = new Dictionary<Type, Action<Message>>();

        public void AddListener<T>(Action<T> listener) where T : Message
        {
            lock (listeners)
            {
                listeners.TryGetValue(typeof(T), out Action<Message> typeListeners);
                listeners[typeof(T)] = typeListeners + (message => listener((T)message));
            }
        }

        public void Broadcast(Message message)
        {
            Action<Message> typeListeners;
            lock (listeners)
            {
                listeners.TryGetValue(message.GetType(), out typeListeners);
            }
            typeListeners?.Invoke(message);
        }
    }
}
