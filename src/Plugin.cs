/*
 * Sets up the mod's audio boost and reverb settings, turns the dB values into linear gains stored
 * in ChainParams, applies Harmony patches, and re-tags existing pools at start and after each
 * scene load. Any change to a sound-affecting setting pushes the parameters again. Once per second
 * of unscaled time, Update refreshes EnvironmentResponse, notices output sample rate changes and
 * re-finds the active AudioListener so a PeakMeter can be attached. Metering runs only while debug
 * logging is on or the overlay is visible, and ChainMeters holds the shared peak and clip counters
 * as volatile fields.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NeverTooLoud
{
    [BepInPlugin("h3vr.synelio.nevertooloud", "Never Too Loud", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake before anything logs, so other members that log depend on Awake having
        /// run.
        /// </summary>
        public static ManualLogSource Log;

        // ---- config ----
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> LimiterEnabled;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<float> GunShotBoostDb;
        internal static ConfigEntry<float> TailBoostDb;
        internal static ConfigEntry<float> ReverbBoostDb;
        internal static ConfigEntry<bool> EnvironmentResponseEnabled;
        internal static ConfigEntry<float> TailLength;
        internal static ConfigEntry<KeyCode> ToggleMeterKey;

        /// <summary>
        /// Seconds of unscaled time between listener, sample rate and environment checks in Update.
        /// </summary>
        private const float ListenerCheckSeconds = 1.0f;

        /// <summary>
        /// Returns false while DebugLog is still unbound, so code that runs before Awake binds it
        /// stays quiet instead of throwing.
        /// </summary>
        internal static bool Verbose { get { return DebugLog != null && DebugLog.Value; } }

        private AudioListener m_listener;
        private float m_nextListenerCheck;
        /// <summary>
        /// Empty tag array passed to every ConfigDescription that carries a value range.
        /// </summary>
        private static readonly object[] NoTags = new object[0];
        /// <summary>
        /// Shows "(none)" until EnsureMeter finds a listener, and again whenever that listener is
        /// lost.
        /// </summary>
        internal static string ListenerName = "(none)";

        private void Awake()
        {
            Log = Logger;
            // Read runs before any entry is bound, and Apply runs only after all entries exist and
            // receives the two boost entries. Keep this order when adding settings.
            ConfigMigration.Read(Config);
            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch for louder shots and long echoes.\n" +
                "Examples: true = on (default), false = vanilla game audio.\n" +
                "ActionCam can flip this from its panel; without ActionCam just edit it here.");
            LimiterEnabled = Config.Bind("Loudness", "Peak Limiter", true,
                "Smooth overloaded peaks without a lingering volume dip after the shot. " +
                "Example: true = on, false = unrestricted output.");
            DebugLog = Config.Bind("Debug", "Log", false,
                "Extra audio/source diagnostics. Example: true = log details, false = quiet (default).");

            // AcceptableValueRange keeps this value between -12 and 30 dB, so ShotGain stays
            // between about 0.25 and 31.6.
            GunShotBoostDb = Config.Bind("Loudness", "Gun Shot Boost (dB)", 12f,
                new ConfigDescription(
                    "Extra loudness for gunshots (player guns, sosig guns up close) and explosions, in dB." +
                    " Applied after the game's own volume, so it can go past what the game allows.\n" +
                    "Examples: 0 = game volume, 6 = twice as loud, 12 = four times (default), 20 = ten times.",
                    new AcceptableValueRange<float>(-12f, 30f), NoTags));
            TailBoostDb = Config.Bind("Loudness", "Tail Boost (dB)", 6f,
                new ConfigDescription(
                    "Base loudness boost for gunshot echo tails, explosion tails and distant sosig gunfire, in dB." +
                    " Extra Reverb Boost adds more only to the echo tails.\n" +
                    "Examples: 0 = game volume, 6 = twice as loud (default), 12 = four times.",
                    new AcceptableValueRange<float>(-12f, 30f), NoTags));
            // Only this entry starts at 0. PushParams clamps its sum with Tail Boost to -12..30
            // dB, so the two ranges together cannot push past +30.
            ReverbBoostDb = Config.Bind("Loudness", "Extra Reverb Boost (dB)", 12f,
                new ConfigDescription(
                    "Additional loudness only for gunshot and explosion echo/reverb tails, on top of Tail Boost." +
                    " Dry shots and distant sosig gunfire keep their existing boost.\n" +
                    "Examples: 0 = base tail boost, 12 = four times the base tail amplitude (default)." +
                    " Tail Boost + Extra Reverb Boost is applied up to +30 dB, independently of the dry-shot boost.",
                    new AcceptableValueRange<float>(0f, 24f), NoTags));
            EnvironmentResponseEnabled = Config.Bind("Reverb", "Environment Response", true,
                "Let the game's acoustic environment extend late reverberation; the game's wet/dry balance is kept." +
                " Uses authored environment types, not terrain reconstruction.");
            TailLength = Config.Bind("Reverb", "Tail Length Multiplier", 1.8f,
                new ConfigDescription(
                    "Late room decay multiplier with environment-dependent minimum duration, clamped to 10 seconds." +
                    " Outdoor enclosed/range environments retain longer reflections. Example: 1.8 = default, 1 = shorter.",
                    new AcceptableValueRange<float>(1f, 4f), NoTags));
            ToggleMeterKey = Config.Bind("Monitor", "Toggle Live Monitor Key", KeyCode.F6,
                "Desktop-only on-screen readout of the mix (peak level, samples over digital full scale)." +
                " Read only, the sound is not changed. Not shown in the headset.\n" +
                "Examples: F6 (default), F7, None = disabled.");

            ConfigMigration.Apply(GunShotBoostDb, TailBoostDb, Config);

            // DebugLog and ToggleMeterKey have no handler. Their effect on metering is recomputed
            // every frame in Update instead.
            Enabled.SettingChanged += delegate { OnSettingChanged("Enabled"); };
            LimiterEnabled.SettingChanged += delegate { OnSettingChanged("Peak Limiter"); };
            GunShotBoostDb.SettingChanged += delegate { OnSettingChanged("Gun Shot Boost"); };
            TailBoostDb.SettingChanged += delegate { OnSettingChanged("Tail Boost"); };
            ReverbBoostDb.SettingChanged += delegate { OnSettingChanged("Extra Reverb Boost"); };
            EnvironmentResponseEnabled.SettingChanged += delegate { OnSettingChanged("Environment Response"); };
            TailLength.SettingChanged += delegate { OnSettingChanged("Tail Length"); };

            // Filled before PatchAll so patched code reads configured gains, not default
            // ChainParams values.
            PushParams();
            LogParams("Loaded");

            new Harmony("h3vr.synelio.nevertooloud").PatchAll();
            SceneManager.sceneLoaded += OnSceneLoaded;

            if (Verbose)
            {
                Log.LogInfo("Never Too Loud loaded. Drowning out the sosigs in your head.");
            }
        }

        private void Start()
        {
            // Covers pools created before the plugin started; later scenes are handled by
            // OnSceneLoaded.
            Tagger.TagAllExistingPools("start");
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Tagger.TagAllExistingPools("scene " + scene.name);
            // Zero lies in the past, so the next Update runs the listener check at once instead of
            // waiting up to a second.
            m_nextListenerCheck = 0f;
        }

        private static void OnSettingChanged(string what)
        {
            PushParams();
            LogParams("Changed " + what);
        }

        /// <summary>
        /// Amplitude ratio from decibels: 12 dB gives 10^0.6 ≈ 3.98, 6 dB ≈ 2.0, 0 dB exactly 1,
        /// and -12 dB ≈ 0.25.
        /// </summary>
        internal static float DbToLin(float db)
        {
            return Mathf.Pow(10f, db / 20f);
        }

        internal static void PushParams()
        {
            ChainParams.ShotGain = DbToLin(GunShotBoostDb.Value);
            ChainParams.TailGain = DbToLin(TailBoostDb.Value);
            // Tail and reverb dB are added before conversion. For example, 6 + 12 = 18 dB gives ≈
            // 7.94, while 20 + 24 = 44 is clamped to 30, giving ≈ 31.6.
            ChainParams.ReverbGain = DbToLin(Mathf.Clamp(TailBoostDb.Value + ReverbBoostDb.Value, -12f, 30f));
            ChainParams.SampleRate = AudioSettings.outputSampleRate;
            ChainParams.Enabled = Enabled.Value;
            ChainParams.Limiter = LimiterEnabled.Value;
            ChainParams.Metering = Verbose || MeterOverlay.Visible;
            EnvironmentResponse.Refresh();
        }

        private static void LogParams(string why)
        {
            if (!Verbose)
            {
                return;
            }
            // Repeats the clamp from PushParams so the log shows the reverb boost actually
            // applied, not the raw sum.
            float total = Mathf.Clamp(TailBoostDb.Value + ReverbBoostDb.Value, -12f, 30f);
            Log.LogInfo(string.Format(
                "[Config] {0}: Enabled={1} GunShotBoost={2:F1}dB TailBoost={3:F1}dB ExtraReverbBoost={4:F1}dB EffectiveReverbBoost={5:F1}dB Limiter={6} EnvironmentResponse={7} TailLength={8:F1}x SampleRate={9}",
                why, Enabled.Value, GunShotBoostDb.Value, TailBoostDb.Value, ReverbBoostDb.Value, total,
                LimiterEnabled.Value, EnvironmentResponseEnabled.Value, TailLength.Value,
                ChainParams.SampleRate));
        }

        private void Update()
        {
            // KeyCode.None disables the toggle entirely instead of being polled.
            if (ToggleMeterKey.Value != KeyCode.None && Input.GetKeyDown(ToggleMeterKey.Value))
            {
                MeterOverlay.Visible = !MeterOverlay.Visible;
            }

            // Unscaled time keeps the checks running while the game's time scale is slowed or
            // paused.
            if (Time.unscaledTime >= m_nextListenerCheck)
            {
                m_nextListenerCheck = Time.unscaledTime + ListenerCheckSeconds;
                EnvironmentResponse.Refresh();
                EnsureMeter();
            }

            // Set every frame because the overlay toggle and debug flag can change without
            // PushParams being called.
            ChainParams.Metering = Verbose || MeterOverlay.Visible;
            if (ChainParams.Metering)
            {
                ChainMonitor.Tick();
            }
        }

        private void EnsureMeter()
        {
            int rate = AudioSettings.outputSampleRate;
            // Only the sample rate is updated here. The gains are not recomputed, since they do
            // not depend on it.
            if (rate != ChainParams.SampleRate)
            {
                if (Verbose)
                {
                    Log.LogInfo(string.Format("[Cam] Output sample rate {0} -> {1}", ChainParams.SampleRate, rate));
                }
                ChainParams.SampleRate = rate;
            }

            // A cached listener is kept while it is active and enabled, which avoids a scene-wide
            // search every second.
            if (m_listener != null && m_listener.isActiveAndEnabled)
            {
                return;
            }

            // Uses Unity's lookup for an active AudioListener. When several exist, the one
            // returned is not defined by this code.
            AudioListener found = (AudioListener)FindObjectOfType(typeof(AudioListener));
            if (found == null)
            {
                // Logs the loss only when a listener had been cached, so repeated checks with no
                // listener stay silent.
                if (m_listener != null && Verbose)
                {
                    Log.LogInfo("[Cam] Listener lost, none active right now.");
                }
                m_listener = null;
                ListenerName = "(none)";
                return;
            }

            m_listener = found;
            ListenerName = found.gameObject.name;

            bool attached = false;
            // Adds a PeakMeter only when the object lacks one, so revisiting the same listener
            // never stacks meters.
            if (found.gameObject.GetComponent<PeakMeter>() == null)
            {
                found.gameObject.AddComponent<PeakMeter>();
                attached = true;
            }

            if (Verbose)
            {
                Log.LogInfo("[Output] Peak control " + (attached ? "attached to" : "already on") + " listener '" + ListenerName + "'.");
            }
        }

        private void OnGUI()
        {
            // Unity may call OnGUI several times per frame, once per GUI event, so Draw must
            // tolerate repeated calls.
            MeterOverlay.Draw();
        }
    }

    /// <summary>
    /// Peak and clip counters filled by the meter and read for the monitor. The fields are volatile
    /// and hold no lock, so each value is read on its own, not as a consistent set.
    /// </summary>
    internal static class ChainMeters
    {
        public static volatile float BlockInPeak;
        public static volatile float BlockOutPeak;
        /// <summary>
        /// Running count of clipped samples, shown in the monitor as samples over digital full
        /// scale.
        /// </summary>
        public static volatile int ClippedTotal;
        public static volatile int Blocks;
    }
}
