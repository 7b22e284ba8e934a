/*
 * Attaches a SourceBoost with a kind to the game's gunshot, distant-gunfire and reverb sources
 * along three paths. Pooled sources are tagged by their pool's type, both when a pool instantiates
 * sources and when TagAllExistingPools rescans every active pool. Firearm Awake collects each
 * gun's shot clips, and prefixes on both AudioSource.Play overloads tag any other source about to
 * play one of those clips as a shot. All paths go through TagSource, which keeps one boost per
 * game object and counts new ones.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using FistVR;

namespace NeverTooLoud
{
    /// <summary>
    /// Tags game sources with a SourceBoost by pooled category: gunshots, distant-gunfire tail
    /// and reverb. The boost follows Gun Shot Boost dB and Tail Boost dB live, a direct gain on
    /// each source.
    /// </summary>
    internal static class Tagger
    {
        private const int LogFirst = 25;
        /// <summary>
        /// Counts SourceBoost components added, not kind updates; the logs and the overlay read it.
        /// </summary>
        private static int s_tagged;

        /// <summary>Shot = 0, DistantGunfire tail = 1, reverb = 2, or -1 for categories left alone.</summary>
        public static int KindFor(FVRPooledAudioType t)
        {
            switch (t)
            {
                case FVRPooledAudioType.GunShotCloseDistance:
                case FVRPooledAudioType.GunShotMidDistance:
                case FVRPooledAudioType.GunShots_RigBased_One_Shots:
                    return SourceBoost.KindShot;
                case FVRPooledAudioType.ReverbShort:
                case FVRPooledAudioType.ReverbLarge:
                    return SourceBoost.KindReverb;
                case FVRPooledAudioType.DistantGunfire:
                    return SourceBoost.KindTail;
                default:
                    return -1;
            }
        }

        public static void TagPool(FistVR.SM.AudioSourcePool pool)
        {
            if (pool == null) return;
            int kind = KindFor(pool.Type);
            // Categories without a kind get no component at all, so their sources keep the game's
            // level.
            if (kind < 0) return;
            // Both the idle queue and the playing list are walked, so sources currently in use are
            // tagged too; re-tagging an existing source only resets its kind.
            if (pool.SourceQueue_Disabled != null)
                foreach (FVRPooledAudioSource s in pool.SourceQueue_Disabled) Tag(s, kind, pool.Type);
            if (pool.ActiveSources != null)
                for (int i = 0; i < pool.ActiveSources.Count; i++) Tag(pool.ActiveSources[i], kind, pool.Type);
        }

        public static void TagAllExistingPools(string reason)
        {
            if (FistVR.ManagerSingleton<FistVR.SM>.Instance == null) return;          // game not up
            var pools = FistVR.SM.ActivePools;
            if (pools == null) return;
            // The difference afterwards gives how many sources this scan newly tagged.
            int before = s_tagged;
            for (int i = 0; i < pools.Count; i++) TagPool(pools[i]);
            if (Plugin.Verbose) Plugin.Log.LogInfo(
                $"[Tag] Scan ({reason}): {pools.Count} pools, {s_tagged - before} new sources tagged, {s_tagged} total.");
        }

        public static void TagSource(AudioSource src, int kind)
        {
            GameObject go = src.gameObject;
            SourceBoost sb = go.GetComponent<SourceBoost>();
            // An existing boost is reused, so repeated scans never stack gains, while Kind is
            // still overwritten with the latest category.
            if (sb == null) { sb = go.AddComponent<SourceBoost>(); s_tagged++; }
            sb.Kind = kind;
        }

        public static int TaggedCount => s_tagged;

        private static void Tag(FVRPooledAudioSource s, int kind, FVRPooledAudioType type)
        {
            if (s == null || s.Source == null) return;
            int wasTagged = s_tagged;
            TagSource(s.Source, kind);
            // Logs the first 25 new tags and then every hundredth, such as #100 and #200, to keep
            // verbose logs short.
            if (s_tagged != wasTagged && (s_tagged <= LogFirst || s_tagged % 100 == 0))
                if (Plugin.Verbose) Plugin.Log.LogInfo(
                    $"[Tag] {s.name} pool={type} kind={(kind == SourceBoost.KindReverb ? "reverb" : (kind == SourceBoost.KindTail ? "distant" : "shot"))} (#{s_tagged})");
        }
    }

    [HarmonyPatch(typeof(FistVR.SM.AudioSourcePool), "InstantiateAndEnqueue")]
    internal static class AudioSourcePool_InstantiateAndEnqueue_Tag
    {
        /// <summary>
        /// Tags the pool again each time it creates sources, so newly added members are covered.
        /// </summary>
        private static void Postfix(FistVR.SM.AudioSourcePool __instance) => Tagger.TagPool(__instance);
    }

    /// <summary>
    /// Shot identity: the main, suppressed and low-pressure shot clips of every firearm,
    /// collected at gun Awake.
    /// </summary>
    [HarmonyPatch(typeof(FVRFireArm), "Awake")]
    internal static class FVRFireArm_Awake_ShotClips
    {
        /// <summary>
        /// Grows as firearms wake and is never cleared. Membership is by clip object, so a shot
        /// clip is recognised only once some firearm using it has run Awake.
        /// </summary>
        internal static readonly HashSet<AudioClip> ShotClips = new HashSet<AudioClip>();

        private static void Postfix(FVRFireArm __instance)
        {
            FVRFirearmAudioSet a = __instance.AudioClipSet;
            if (a == null) return;
            Add(a.Shots_Main);
            Add(a.Shots_Suppressed);
            Add(a.Shots_LowPressure);
        }

        private static void Add(AudioEvent e)
        {
            if (e == null || e.Clips == null) return;
            for (int i = 0; i < e.Clips.Count; i++)
            {
                AudioClip c = e.Clips[i];
                if (c != null) ShotClips.Add(c);
            }
        }
    }

    internal static class OneShotTagger
    {
        // Shot sources outside the audio pools: a source that starts playing a clip from a
        // firearm's shot sets is tagged as a shot, unless it already carries a boost.
        internal static void Prefix(AudioSource src)
        {
            if (src == null) return;
            AudioClip clip = src.clip;
            if (clip == null || !FVRFireArm_Awake_ShotClips.ShotClips.Contains(clip)) return;
            // An existing boost, such as a pooled source's, keeps its kind.
            if (src.gameObject.GetComponent<SourceBoost>() != null) return;
            // This runs before Play, so the boost is attached before the shot starts playing.
            Tagger.TagSource(src, SourceBoost.KindShot);
            // Logging is once per clip name, so different clips that share a name log once.
            if (Plugin.Verbose && LoggedClips.Add(clip.name)) Plugin.Log.LogInfo(
                $"[Tag/OneShot] {src.gameObject.name} clip={clip.name} kind=shot (non-pooled shot, e.g. Audio Balancing)");
        }

        // Clip names already logged, main thread only.
        private static readonly HashSet<string> LoggedClips = new HashSet<string>();
    }

    /// <summary>
    /// The empty Type array selects the parameterless Play overload; the next patch covers
    /// Play(ulong).
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.Play), new System.Type[] { })]
    internal static class AudioSource_Play_OneShot
    {
        private static void Prefix(AudioSource __instance) => OneShotTagger.Prefix(__instance);
    }

    [HarmonyPatch(typeof(AudioSource), nameof(AudioSource.Play), new System.Type[] { typeof(ulong) })]
    internal static class AudioSource_PlayDelayed_OneShot
    {
        private static void Prefix(AudioSource __instance) => OneShotTagger.Prefix(__instance);
    }
}
