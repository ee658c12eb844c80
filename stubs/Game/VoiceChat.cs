// Stand-in for the voice chat library the game ships (namespace Dissonance): the comms component StartOfRound
// holds and the per-player state the plug-in reads for the mic light.
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        public string LocalPlayerName = "Player";
        public bool IsMuted;

        public VoicePlayerState FindPlayer(string playerId) => playerId == LocalPlayerName ? Local : null;

        readonly VoicePlayerState Local = new VoicePlayerState();
    }

    public class VoicePlayerState
    {
        public bool IsSpeaking;
        public float Amplitude;
    }
}
