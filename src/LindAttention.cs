using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace IxbeNor
{
    /// <summary>Who is talking, held through pauses shorter than SpeechPauseHold.</summary>
    public static class LindVoiceActivity
    {
        static readonly Dictionary<PlayerControllerB, float> LastSpeech = new Dictionary<PlayerControllerB, float>();

        /// <summary>Reads the voice state as LindFace.ResolveVoice finds it: the player's own, else the voice chat module's by name.</summary>
        static object Voice(PlayerControllerB player)
        {
            var voice = LindFace.Read(player, "voicePlayerState") ?? LindFace.Read(LindFace.Read(player, "currentVoiceChatIngameSettings"), "_playerState");
            if (voice != null) return voice;
            var comms = LindFace.Read(StartOfRound.Instance, "voiceChatModule");
            if (comms == null) return null;
            var name = (player.IsOwner ? LindFace.Read(comms, "LocalPlayerName") : LindFace.Read(player, "voicePlayerName")) as string;
            if (string.IsNullOrEmpty(name)) return null;
            try { return LindRuntimeMembers.CallString(comms, "FindPlayer", name); }
            catch { return null; }
        }

        public static bool IsTalking(PlayerControllerB player, float now)
        {
            if (!player) return false;
            bool speaking;
            if (LindRuntimeMembers.TryRead(Voice(player), "IsSpeaking", out speaking) && speaking) LastSpeech[player] = now;
            float last;
            return LastSpeech.TryGetValue(player, out last) && now >= last && now - last <= Plugin.SpeechPauseHold.Value;
        }

        public static void Clear() => LastSpeech.Clear();
    }

    /// <summary>
    /// Picks what the head looks at: a talking player, else an enemy in front, else a loose item.
    /// </summary>
    public class LindAttention
    {
        /// <summary>Enemies and items shared by all instances, found again at most once a second.</summary>
        static EnemyAI[] enemies = new EnemyAI[0];
        static GrabbableObject[] items = new GrabbableObject[0];
        static float nextRefresh = float.NegativeInfinity;
        Component target;

        public static void ClearSceneCache()
        {
            enemies = new EnemyAI[0];
            items = new GrabbableObject[0];
            nextRefresh = float.NegativeInfinity;
        }

        public void Reset() => target = null;

        public bool Resolve(PlayerControllerB self, Transform body, Vector3 origin, Vector3 fallback, float now, out Vector3 direction)
        {
            // A clock that went back (a new session) refreshes at once.
            if (now >= nextRefresh || nextRefresh - now > 1f)
            {
                nextRefresh = now + 1f;
                enemies = UnityEngine.Object.FindObjectsOfType<EnemyAI>();
                items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
            }
            // Same frame as LindHeadTracking.Step aims in: the player's facing, else the body's.
            var frame = Quaternion.Inverse(self ? self.transform.rotation : body.rotation);
            var players = StartOfRound.Instance ? StartOfRound.Instance.allPlayerScripts : null;
            var point = Pick(players, p => p != self && p.isPlayerControlled && !p.isPlayerDead && p.playerGlobalHead && LindVoiceActivity.IsTalking(p, now),
                    p => p.playerGlobalHead.position, origin, Plugin.TalkingPlayersRange.Value)
                ?? Pick(enemies, e => !e.isEnemyDead && InFront(frame * (e.transform.position - origin)), e => e.transform.position, origin, Plugin.EnemiesRange.Value)
                ?? Pick(items, i => !i.isHeld, i => i.transform.position, origin, Plugin.ItemsRange.Value);
            if (point == null) target = null;
            direction = point == null ? fallback : (point.Value - origin).normalized;
            return point != null;
        }

        static bool InFront(Vector3 local) => Mathf.Abs(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg) <= LindHeadTracking.MaximumYaw;

        /// <summary>Keeps the current target while it qualifies, else takes the nearest candidate in range.</summary>
        Vector3? Pick<T>(T[] candidates, Func<T, bool> qualifies, Func<T, Vector3> point, Vector3 origin, float range) where T : Component
        {
            float best = range * range;
            T chosen = null;
            if (target is T kept && kept && qualifies(kept) && (point(kept) - origin).sqrMagnitude <= best) chosen = kept;
            else if (candidates != null)
            {
                foreach (var candidate in candidates)
                {
                    if (!candidate || !qualifies(candidate)) continue;
                    float distance = (point(candidate) - origin).sqrMagnitude;
                    if (distance <= best) { best = distance; chosen = candidate; }
                }
            }
            if (!chosen) return null;
            target = chosen;
            return point(chosen);
        }
    }
}
