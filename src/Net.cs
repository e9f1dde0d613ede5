/*
 * Shares the host's rotation state (Key, Percent and Mode) with clients through two named
 * messages. Each side first calls EnsureRegistered on the current session's messaging manager; a
 * client then calls Request, and the host's OnRequest answers that one sender with KeyWriter's
 * three ints. Whenever the host changes the state, Broadcast sends the same payload to every
 * client. On a client, OnKey reads the ints back in the order KeyWriter wrote them and stores them
 * in Rotation.
 */
using Unity.Collections;
using Unity.Netcode;

namespace MoonRotation
{
    /// <summary>
    /// Carries the host's rotation key to the clients over named messages. A client asks for it
    /// and the host broadcasts each change.
    /// </summary>
    internal static class Net
    {
        private const string RequestMessage = "talvotor.MoonRotation.Request";
        private const string KeyMessage = "talvotor.MoonRotation.Key";

        /// <summary>
        /// The manager that last got the handlers; comparing against it keeps a session from
        /// registering twice and lets a new session's manager register again.
        /// </summary>
        private static CustomMessagingManager _registered;

        /// <summary>Each session has a new messaging manager, so the handlers go on each one once.</summary>
        internal static void EnsureRegistered()
        {
            NetworkManager net = NetworkManager.Singleton;
            CustomMessagingManager messaging = net != null ? net.CustomMessagingManager : null;
            if (messaging == null || messaging == _registered)
            {
                return;
            }
            messaging.RegisterNamedMessageHandler(RequestMessage, OnRequest);
            messaging.RegisterNamedMessageHandler(KeyMessage, OnKey);
            _registered = messaging;
        }

        internal static void Request()
        {
            using (FastBufferWriter writer = new FastBufferWriter(0, Allocator.Temp))
            {
                // The request is an empty payload; the message name alone asks the host, whose id
                // is ServerClientId.
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        internal static void Broadcast()
        {
            using (FastBufferWriter writer = KeyWriter())
            {
                NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(KeyMessage, writer, NetworkDelivery.Reliable);
            }
        }

        private static FastBufferWriter KeyWriter()
        {
            // Twelve bytes hold three 4-byte ints, in the same order OnKey reads them.
            FastBufferWriter writer = new FastBufferWriter(12, Allocator.Temp);
            writer.WriteValueSafe(Rotation.Key);
            writer.WriteValueSafe(Rotation.Percent);
            writer.WriteValueSafe((int)Rotation.Mode);
            return writer;
        }

        /// <summary>A host without a key yet stays silent; the client asks again in 5 seconds.</summary>
        private static void OnRequest(ulong sender, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            // Clients and a host with no active rotation ignore requests.
            if (net == null || !net.IsServer || !Rotation.Active)
            {
                return;
            }
            using (FastBufferWriter writer = KeyWriter())
            {
                net.CustomMessagingManager.SendNamedMessage(KeyMessage, sender, writer, NetworkDelivery.Reliable);
            }
        }

        private static void OnKey(ulong sender, FastBufferReader reader)
        {
            NetworkManager net = NetworkManager.Singleton;
            // The host never reads a key, so a key message can't overwrite the host's own state.
            if (net == null || net.IsServer)
            {
                return;
            }
            int key;
            int percent;
            int mode;
            reader.ReadValueSafe(out key);
            reader.ReadValueSafe(out percent);
            reader.ReadValueSafe(out mode);
            Rotation.Key = key;
            Rotation.Percent = percent;
            // Mode is carried as its int value and cast back here.
            Rotation.Mode = (RotateMode)mode;
            Plugin.Log.LogInfo("Moon rotation key " + key + " from the host (" + Rotation.Mode + ", " + percent + "%)");
        }
    }
}
