// Stand-in for the Wwise sound engine's Unity integration (not the integration itself): no
// sound; every post and stop is recorded in AkUnitySoundEngine.Log and written to UnityHost.LogWriter.
using System.Collections.Generic;
using UnityEngine;

namespace AK.Wwise
{
    [System.Serializable]
    public class Event
    {
        public string Name { get; set; }

        /// <summary>Records "Post {Name} on {object}" and returns a new playing id.</summary>
        public uint Post(GameObject gameObject)
        {
            AkUnitySoundEngine.Record($"Post {Name} on {gameObject.name}");
            return ++AkUnitySoundEngine.lastPlayingId;
        }
    }
}

public static class AkUnitySoundEngine
{
    /// <summary>Stand-in only: what was posted or stopped on which object, in order.</summary>
    public static readonly List<string> Log = new List<string>();
    internal static uint lastPlayingId;

    public static void StopAll(GameObject gameObject) => Record($"StopAll on {gameObject.name}");

    internal static void Record(string line)
    {
        Log.Add(line);
        UnityHost.LogWriter?.WriteLine(line);
    }

    internal static void Reset() { Log.Clear(); lastPlayingId = 0; }
}
