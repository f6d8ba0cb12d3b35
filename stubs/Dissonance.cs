// Stands in for the Dissonance voice chat: per-player voice state and the comms module's player lookup.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
    }

    public class DissonanceComms : MonoBehaviour
    {
        public string LocalPlayerName { get; set; }
        /// <summary>The voice states the host registers, by player name.</summary>
        public Dictionary<string, VoicePlayerState> Players = new Dictionary<string, VoicePlayerState>();
        public VoicePlayerState FindPlayer(string playerId) => Players.TryGetValue(playerId, out var state) ? state : null;
    }
}
