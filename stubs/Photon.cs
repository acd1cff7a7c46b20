// Stand-in for the network (Photon): one room kept in memory with its event cache, and the
// callback targets that incoming events are handed to. The other players are not simulated.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private static readonly List<object> callbackTargets = new List<object>();

        public static List<EventData> RoomCache { get; } = new List<EventData>();

        public static void AddCallbackTarget(object target) => callbackTargets.Add(target);

        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        public static void RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (raiseEventOptions.CachingOption == EventCaching.RemoveFromRoomCache)
                RoomCache.RemoveAll(cached => cached.Code == eventCode);
            else if (raiseEventOptions.CachingOption == EventCaching.AddToRoomCache)
                RoomCache.Add(new EventData { Code = eventCode, CustomData = eventContent });
        }

        public static void Receive(byte eventCode, object eventContent)
        {
            foreach (var target in callbackTargets.OfType<IOnEventCallback>().ToList())
                target.OnEvent(new EventData { Code = eventCode, CustomData = eventContent });
        }
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup { Others }

    public enum EventCaching { DoNotCache, AddToRoomCache, RemoveFromRoomCache }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
        public EventCaching CachingOption { get; set; }
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        /// <summary>
        /// SendReliable is an empty value here, where Photon sets Reliability to true; RaiseEvent
        /// ignores send options anyway.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}
