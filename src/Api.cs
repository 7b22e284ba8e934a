using System;
using BepInEx.Configuration;

namespace NeverTooLoud
{
    /// <summary>
    /// Facade over the plugin's config entries; every member tolerates being called before the
    /// plugin has bound its config.
    /// </summary>
    public static class Api
    {
        public const int Version = 1;

        /// <summary>
        /// True once the plugin has bound its Enabled entry; before that the getters return neutral
        /// values and the setters do nothing.
        /// </summary>
        public static bool Ready => Plugin.Enabled != null;

        public static bool Enabled
        {
            get { return Plugin.Enabled != null && Plugin.Enabled.Value; }
            set { if (Plugin.Enabled != null) Plugin.Enabled.Value = value; }
        }

        /// <summary>
        /// Direct gain on gunshots, in dB; 0 is the game's normal level.
        /// </summary>
        public static float GunShotBoostDb
        {
            // Reads 0 dB, the game's normal level, until the entry is bound.
            get { return Plugin.GunShotBoostDb == null ? 0f : Plugin.GunShotBoostDb.Value; }
            set { if (Plugin.GunShotBoostDb != null) Plugin.GunShotBoostDb.Value = value; }
        }

        /// <summary>Gain on the distant-gunfire tail group, in dB; 0 is the game's normal level.</summary>
        public static float TailBoostDb
        {
            get { return Plugin.TailBoostDb == null ? 0f : Plugin.TailBoostDb.Value; }
            set { if (Plugin.TailBoostDb != null) Plugin.TailBoostDb.Value = value; }
        }

        /// <summary>
        /// Always 0: the knee compresses the signal toward the ceiling instead of clipping it.
        /// Kept so existing callers compile.
        /// </summary>
        public static float ClipThresholdDb { get { return 0f; } set { } }
    }
}
