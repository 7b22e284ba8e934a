/*
 * Prepares the BepInEx config file for the current settings in two calls. Read works on the file's
 * orphaned entries, which are keys present on disk that no ConfigEntry has bound. It logs whether
 * old loudness keys were found and deletes from that dictionary every key listed in Dead. Apply
 * runs after the new entries are bound: it writes any held loudness values into them and saves the
 * file. The orphan dictionary is reached by reflection, so when it cannot be obtained Read logs a
 * warning and changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;

namespace NeverTooLoud
{
    /// <summary>
    /// On-disk config across versions. Old loudness values are deliberately not carried over;
    /// keys of the removed mixer, multiplier and camera-mic settings are dropped from the cfg.
    /// </summary>
    internal static class ConfigMigration
    {
        public static readonly ConfigDefinition NewShot = new ConfigDefinition("Loudness", "Gun Shot Boost (dB)");
        public static readonly ConfigDefinition NewTail = new ConfigDefinition("Loudness", "Tail Boost (dB)");
        private static readonly ConfigDefinition OldMixerVolume = new ConfigDefinition("Mixer", "Volume (dB)");
        private static readonly ConfigDefinition OldGunMult = new ConfigDefinition("Volume", "Gun Dry Volume Multiplier");
        private static readonly ConfigDefinition OldTailMult = new ConfigDefinition("Volume", "Reverb Tail Multiplier");

        /// <summary>
        /// Every key here is removed from the orphans if present. The old mixer volume and
        /// multiplier keys also appear above, for the log check in Read.
        /// </summary>
        private static readonly ConfigDefinition[] Dead =
        {
            new ConfigDefinition("Mixer", "Volume (dB)"),
            new ConfigDefinition("Mixer", "Compressor Threshold (dB)"),
            new ConfigDefinition("Mixer", "Compressor Attack (ms)"),
            new ConfigDefinition("Mixer", "Compressor Release (ms)"),
            new ConfigDefinition("Mixer", "Compressor Make-up Gain (dB)"),
            new ConfigDefinition("Mixer", "Distortion Level"),
            new ConfigDefinition("Mixer", "Lowpass Cutoff (Hz)"),
            new ConfigDefinition("Internal", "Mixer Bundle Signature"),
            new ConfigDefinition("Volume", "Gun Dry Volume Multiplier"),
            new ConfigDefinition("Volume", "Reverb Tail Multiplier"),
            new ConfigDefinition("Volume", "Post-Clamp Hard Clip (fallback only)"),
            new ConfigDefinition("Volume", "Post-Clamp Hard Clip"),
            new ConfigDefinition("Volume", "Indoor Reverb Tail Multiplier"),
            new ConfigDefinition("Volume", "Outdoor Reverb Tail Multiplier"),
            new ConfigDefinition("Camera Mic", "Recording Effect"),
            new ConfigDefinition("Camera Mic", "Clip Threshold (dBFS)"),
            new ConfigDefinition("Camera Mic", "Mic Gain (dB)"),
            new ConfigDefinition("Camera Mic", "AGC Duck (dB)"),
        };

        // ---- read; the stale loudness values are dropped, not carried over

        public static bool HasShot;
        public static float ShotDb;
        public static bool HasTail;
        public static float TailDb;

        public static void Read(ConfigFile cfg)
        {
            var orphans = GetOrphans(cfg);
            if (orphans == null)
            {
                Plugin.Log.LogWarning("[Migrate] Could not read the cfg's unbound entries; old values not carried over.");
                return;
            }

            // This only logs; the old values stay unread and the new entries keep their defaults.
            if (orphans.ContainsKey(OldMixerVolume) || orphans.ContainsKey(OldGunMult) || orphans.ContainsKey(OldTailMult))
                Plugin.Log.LogInfo("[Migrate] 1.0.0 loudness keys found: not carried over, "
                    + "Gun Shot Boost / Tail Boost start at defaults.");

            int removed = 0;
            // Remove returns true only for a key actually present, so removed counts the stale
            // lines found; a cfg holding just the two Volume multipliers gives 2. A freshly built
            // ConfigDefinition matches the stored key when its section and key are equal.
            for (int i = 0; i < Dead.Length; i++)
            {
                if (orphans.Remove(Dead[i])) removed++;
            }
            if (removed > 0) Plugin.Log.LogInfo(
                $"[Migrate] Removed {removed} old config keys (1.0.0 mixer, camera-mic distortion).");
        }

        /// <summary>After bind: applies any read loudness values, clamped to the entries' ranges; the cfg is rewritten without the dead lines.</summary>
        public static void Apply(ConfigEntry<float> shot, ConfigEntry<float> tail, ConfigFile cfg)
        {
            // A value is clamped into the entry's AcceptableValues when it has one, so a held
            // value above a range's maximum is stored as that maximum; without one it is stored as
            // read.
            if (HasShot) shot.Value = shot.Description.AcceptableValues != null
                ? (float)shot.Description.AcceptableValues.Clamp(ShotDb) : ShotDb;
            if (HasTail) tail.Value = tail.Description.AcceptableValues != null
                ? (float)tail.Description.AcceptableValues.Clamp(TailDb) : TailDb;
            // Saving here rewrites the cfg after Read's removals and any value changes made above.
            cfg.Save();
        }

        // ---- ConfigFile internals (no public orphan API) ----

        private static Dictionary<ConfigDefinition, string> GetOrphans(ConfigFile cfg)
        {
            // Returns null when the property does not exist or its value is not this dictionary
            // type; Read treats both cases as unreadable.
            var prop = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
            if (prop == null) return null;
            return prop.GetValue(cfg, null) as Dictionary<ConfigDefinition, string>;
        }

        private static bool TryFloat(Dictionary<ConfigDefinition, string> orphans, ConfigDefinition def, out float value)
        {
            value = 0f;
            string raw;
            if (!orphans.TryGetValue(def, out raw) || raw == null) return false;
            // Invariant culture makes a dot decimal such as 1.5 parse the same on every locale. A
            // missing, null or unparsable entry returns false with value 0.
            return float.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
