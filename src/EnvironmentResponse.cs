using FistVR;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace NeverTooLoud
{
    /// <summary>
    /// Decay only: how long a tail sustains. For listed environments the game's late reverb
    /// decay is raised to a floor (scaled by Tail Length); the wet level is left to the game.
    /// </summary>
    [HarmonyPatch(typeof(FistVR.SM.ReverbSettings), "UpdateMixerParams")]
    internal static class EnvironmentResponse
    {
        private static FistVR.SM.ReverbSettings s_current;
        /// <summary>
        /// Resolved by reflection once; may be null, and Refresh checks for that before using it.
        /// </summary>
        private static readonly FieldInfo s_settingsField = AccessTools.Field(typeof(FistVR.SM), "m_reverbSettings");
        private static bool Active
            => Plugin.Enabled != null && Plugin.Enabled.Value
            && Plugin.EnvironmentResponseEnabled != null && Plugin.EnvironmentResponseEnabled.Value;
        private static FistVR.FVRSoundEnvironment s_lastEnvironment = default(FVRSoundEnvironment);

        /// <summary>
        /// Runs after the game has written its own mixer values, so the decay set here overrides
        /// the game's.
        /// </summary>
        private static void Postfix(FistVR.SM.ReverbSettings __instance)
        {
            s_current = __instance;
            Refresh();
        }

        /// <summary>
        /// Environment gain at a point; always unity.
        /// </summary>
        internal static float GainAt(Vector3 point) => 1f;

        /// <summary>
        /// Late-tail decay floor for the environment, 0 when the game's own value stays.
        /// </summary>
        private static float MinimumDecay(FistVR.FVRSoundEnvironment environment)
        {
            // Floor in seconds for the late reverb decay; environments not listed keep the game's
            // value.
            switch (environment)
            {
                case FVRSoundEnvironment.City_Small:
                case FVRSoundEnvironment.City_Large:
                    return 3.2f;
                case FVRSoundEnvironment.Suburb:
                    return 2.8f;
                case FVRSoundEnvironment.ValleyTown_WoodenFrameSmallWindow:
                case FVRSoundEnvironment.ValleyTown_WoodenFrameLargeWindow:
                    return 1.8f;
                case FVRSoundEnvironment.MirageTown_Interior:
                case FVRSoundEnvironment.MirageTown_Interior_Kitchen:
                case FVRSoundEnvironment.ValleyTown_Interior:
                    return 0.9f;
                case FVRSoundEnvironment.Desert_Cave:
                case FVRSoundEnvironment.Desert_Cave_Large:
                case FVRSoundEnvironment.CastleOrCave:
                    return 4.5f;
                case FVRSoundEnvironment.ValleyTown_Lobby:
                    return 2.2f;
                case FVRSoundEnvironment.Brush:
                    return 1.6f;
                case FVRSoundEnvironment.Desert_SandDunes_TimeTrial:
                    return 2f;
                default:
                    return 0f;
            }
        }

        /// <summary>Re-applies the late-tail decay from the latest game settings / environment.</summary>
        internal static void Refresh()
        {
            // The game's ReverbSettings can be destroyed across scene transitions.
            if (s_current == null || s_current.MasterMixer == null)
            {
                // Re-fetches the settings from the SM singleton when the cached object has been
                // destroyed, for example after a scene change.
                if (FistVR.ManagerSingleton<FistVR.SM>.Instance != null && s_settingsField != null)
                    s_current = s_settingsField.GetValue(FistVR.ManagerSingleton<FistVR.SM>.Instance) as FistVR.SM.ReverbSettings;
            }

            var rs = s_current;
            if (rs == null || rs.MasterMixer == null) return;
            // The player body's probed environment; ReverbSettings.Environment is the fallback only.
            FVRSoundEnvironment environment = GM.CurrentPlayerBody != null
                ? GM.CurrentPlayerBody.GetCurrentSoundEnvironment() : rs.Environment;
            // With the mod or environment response off, the minimum is 0 and the game's own decay
            // is written back.
            float minimum = Active ? MinimumDecay(environment) : 0f;
            // Example: a game decay of 1.5 s with Tail Length 1.2 in City_Small gives max(3.2,
            // 1.8) = 3.2 s, and the result is always clamped to between 0.1 and 10 s.
            float decay = Active && minimum > 0f
                ? Mathf.Clamp(Mathf.Max(minimum, rs.DecayTime * Plugin.TailLength.Value), 0.1f, 10f) : rs.DecayTime;
            rs.MasterMixer.SetFloat("MReverb_DecayTime", decay);
            // The wet level is rewritten with the game's own value and left unchanged.
            rs.MasterMixer.SetFloat("MReverb_Reverb", rs.Reverb);
            // Logs only when the environment changes, not on every refresh.
            if (Active && environment != s_lastEnvironment)
            {
                s_lastEnvironment = environment;
                if (Plugin.Verbose) Plugin.Log.LogInfo(
                    $"[Reverb] {environment}: late decay {decay:0.0} s; game wet level kept");
            }
        }
    }
}
