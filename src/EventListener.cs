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
        private static readonly Dictionary<Delegate, GameEventListener> listenerMap = new Dictionary<Delegate, GameEventListener> ();

        public static void AddListener<T> (GameEventListener<T> listener) where T : PacketBase
        {
            AddListenerToMap (listener);
        }

        public static void RemoveListener<T> (GameEventListener<T> listener) where T : PacketBase
        {
            if (listenerMap.TryGetValue (listener, out var value))
            {
                if (gameEventToListenerMap.TryGetValue (typeof (T), out var value2))
                {
                    value2 -= value;
                    if (value2 == null)
                    {
                        gameEventToListenerMap.Remove (typeof (T));
                    }
                    else
                    {
                        gameEventToListenerMap[typeof (T)] = value2;
                    }
                }

                listenerMap.Remove (listener);
            }
        }

        public static void Trigger (PacketBase e)
        {
            GameEventListener value;
            if (gameEventToListenerMap.TryGetValue (e.GetType (), out value))
            {
                value (e);
            }
        }

        private static GameEventListener AddListenerToMap<T> (GameEventListener<T> listener) where T : PacketBase
        {
            if (listenerMap.ContainsKey (listener)) return null;
            GameEventListener gameEventListener = (PacketBase e) => listener ((T) e);
            listenerMap[listener] = gameEventListener;
            if (gameEventToListenerMap.TryGetValue (typeof (T), out var value))
            {
                gameEventToListenerMap[typeof (T)] = value += gameEventListener;
            }
            else
            {
                gameEventToListenerMap[typeof (T)] = gameEventListener;
            }

            return gameEventListener;
        }
    }
}
