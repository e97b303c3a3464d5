/*
 * Routes incoming packets to handlers registered for their exact runtime type. Each typed handler
 * is wrapped in an untyped delegate that casts the packet back. Wrappers for one type are combined
 * into a single multicast delegate, and a second map remembers each handler's wrapper so
 * RemoveListener can subtract the same instance.
 */
using System;
using System.Collections.Generic;
using WpsCommon;

namespace WpsClient
{
    public static class EventListener
    {
        public delegate void GameEventListener<T> (T e) where T : PacketBase;

        private delegate void GameEventListener (PacketBase e);

        private static readonly Dictionary<Type, GameEventListener> gameEventToListenerMap = new Dictionary<Type, GameEventListener> ();
        /// <summary>
        /// Keyed by the caller's delegate, whose equality compares target and method, so adding an
        /// equal handler twice is ignored.
        /// </summary>
        private static readonly Dictionary<Delegate, GameEventListener> listenerMap = new Dictionary<Delegate, GameEventListener> ();

        public static void AddListener<T> (GameEventListener<T> listener) where T : PacketBase
        {
            AddListenerToMap (listener);
        }

        public static void RemoveListener<T> (GameEventListener<T> listener) where T : PacketBase
        {
            if (listenerMap.TryGetValue (listener, out var gameEventListener))
            {
                if (gameEventToListenerMap.TryGetValue (typeof (T), out var listeners))
                {
                    listeners -= gameEventListener;
                    // Subtracting the last wrapper yields null, so the type's entry is removed and
                    // Trigger finds nothing to call.
                    if (listeners == null)
                    {
                        gameEventToListenerMap.Remove (typeof (T));
                    }
                    else
                    {
                        gameEventToListenerMap[typeof (T)] = listeners;
                    }
                }

                listenerMap.Remove (listener);
            }
        }

        public static void Trigger (PacketBase e)
        {
            GameEventListener listeners;
            // The lookup uses GetType, so a handler registered for a base packet type is not
            // called for derived packets.
            if (gameEventToListenerMap.TryGetValue (e.GetType (), out listeners))
            {
                listeners (e);
            }
        }

        private static GameEventListener AddListenerToMap<T> (GameEventListener<T> listener) where T : PacketBase
        {
            if (listenerMap.ContainsKey (listener)) return null;
            GameEventListener gameEventListener = (PacketBase e) => listener ((T) e);
            listenerMap[listener] = gameEventListener;
            if (gameEventToListenerMap.TryGetValue (typeof (T), out var listeners))
            {
                gameEventToListenerMap[typeof (T)] = listeners + gameEventListener;
            }
            else
            {
                gameEventToListenerMap[typeof (T)] = gameEventListener;
            }

            return gameEventListener;
        }
    }
}
