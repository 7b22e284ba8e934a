/*
 * Tests the plug-in end to end against the stubs. One LoadedPlugin fixture lays out the game and
 * loads the plug-in over an old cfg in a fresh temporary folder, and every test in the "plugin"
 * collection shares it. Tests drive the plug-in through Host frames, key presses and rendered sine
 * blocks, and through Api and Plugin settings. They read back ChainParams gains, rendered peaks,
 * mixer values and the cfg text. SM.ActivePools, Paths, Input, Time and Console are static, so
 * parallel runs are off, and each test puts back what it changes so that tests can run in any
 * order.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using FistVR;
using NeverTooLoud.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeverTooLoud.Tests
{
    /// <summary>The game laid out and the plug-in loaded once per run, over a 1.0.0 cfg in a temporary config folder.</summary>
    public sealed class LoadedPlugin
    {
        /// <summary>
        /// Must match the path that BaseUnityPlugin builds from Paths.ConfigPath and the plug-in's
        /// GUID, or the tests would read a file the plug-in never writes.
        /// </summary>
        public readonly string ConfigPath;
        /// <summary>
        /// Console output from the one load, which holds the migration messages; it can only be
        /// checked here because the plug-in loads once per run.
        /// </summary>
        public readonly string LoadLog;

        public LoadedPlugin()
        {
            // Set before LoadPlugin, because the Plugin's base constructor reads Paths.ConfigPath
            // when AddComponent creates it; the new GUID keeps a run from seeing an earlier run's
            // cfg.
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "NeverTooLoud.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Paths.ConfigPath);
            ConfigPath = Path.Combine(Paths.ConfigPath, "h3vr.synelio.nevertooloud.cfg");
            // A 1.0.0 cfg: three old keys in Mixer, Volume and Camera Mic that migration should
            // remove, and one key in an unrelated section that must survive the next save.
            File.WriteAllText(ConfigPath, "[Mixer]\nVolume (dB) = -3\n\n[Volume]\nGun Dry Volume Multiplier = 2\n\n"
                + "[Camera Mic]\nMic Gain (dB) = 6\n\n[Other Plugin]\nKept Key = 7\n");
            Host.LayOutGame(FVRSoundEnvironment.City_Small);
            LoadLog = Captured(Host.LoadPlugin);
        }

        /// <summary>
        /// Read from disk on each access, so a test sees what the last Value change saved.
        /// </summary>
        public string[] Cfg => File.ReadAllLines(ConfigPath);

        public static string Captured(Action action)
        {
            TextWriter console = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            // The finally puts the real writer back even when the action throws, so later output
            // still reaches the console.
            try { action(); }
            finally { Console.SetOut(console); }
            return text.ToString();
        }

        /// <summary>The peak of one 0.25 block rendered through the first playing source of the pool of that type.</summary>
        public static float RenderPooled(FVRPooledAudioType type)
        {
            // ActiveSources[0] is the source Host.Pool marked as playing; the 0.25 sine peaks at
            // exactly 0.25 (frame 16 of each 64), so the result is 0.25 times that source's gain.
            return Host.Peak(Host.Render(Pool(type).ActiveSources[0].Source, Host.Block(0.25f)));
        }

        /// <summary>
        /// Find returns the first pool of the type, which is the one laid out before load, or null
        /// when there is none.
        /// </summary>
        public static SM.AudioSourcePool Pool(FVRPooledAudioType type) => SM.ActivePools.Find(p => p.Type == type);
    }

    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<LoadedPlugin> { }

    [Collection("plugin")]
    public class JobTests
    {
        private readonly LoadedPlugin m_plugin;

        public JobTests(LoadedPlugin plugin) { m_plugin = plugin; }

        [Fact]
        public void Load_BindsNineSettingsAndPushesDefaultGains()
        {
            string[] keys = { "Enabled", "Peak Limiter", "Log", "Gun Shot Boost (dB)", "Tail Boost (dB)",
                "Extra Reverb Boost (dB)", "Environment Response", "Tail Length Multiplier", "Toggle Live Monitor Key" };
            foreach (string key in keys)
                Assert.Contains(m_plugin.Cfg, line => line.StartsWith(key + " = "));
            // Default boosts as linear factors: 12 dB gives 10^(12/20) ≈ 3.981, 6 dB ≈ 1.995, and
            // 18 dB ≈ 7.943.
            Assert.Equal(3.981, ChainParams.ShotGain, 3);
            Assert.Equal(1.995, ChainParams.TailGain, 3);
            Assert.Equal(7.943, ChainParams.ReverbGain, 3);
        }

        [Fact]
        public void Migration_LogsOldKeysDropsDeadOnesKeepsOthers()
        {
            Assert.Contains("[Migrate] 1.0.0 loudness keys found: not carried over", m_plugin.LoadLog);
            Assert.Contains("[Migrate] Removed 3 old config keys", m_plugin.LoadLog);
            string[] cfg = m_plugin.Cfg;
            // The three old keys are gone, while Kept Key is bound by nothing and is written back
            // from the orphaned entries on save.
            Assert.DoesNotContain(cfg, line => line.StartsWith("Volume (dB)") || line.StartsWith("Gun Dry") || line.StartsWith("Mic Gain"));
            Assert.Contains("Kept Key = 7", cfg);
            Assert.Contains("Gun Shot Boost (dB) = 12", cfg);
            Assert.Contains("Tail Boost (dB) = 6", cfg);
        }

        [Fact]
        public void GunShotPools_FoundAtStartSceneLoadAndInstantiate_AreBoosted()
        {
            // Pools reach the plug-in by three routes: present at start, added and announced by a
            // scene load, or a source created after load by InstantiateAndEnqueue.
            SM.AudioSourcePool atStart = LoadedPlugin.Pool(FVRPooledAudioType.GunShotCloseDistance);
            SM.AudioSourcePool atScene = Host.Pool(FVRPooledAudioType.GunShotMidDistance);
            SM.ActivePools.Add(atScene);
            SceneManager.LoadScene("Indoor Range");
            atStart.InstantiateAndEnqueue();

            var pools = new[] { atStart, atScene };
            var sources = pools.SelectMany(p => p.SourceQueue_Disabled.Concat(p.ActiveSources)).ToList();
            // The fixture's pool had 2 sources and InstantiateAndEnqueue adds 1; the new scene
            // pool brings 2.
            Assert.Equal(5, sources.Count);
            foreach (FVRPooledAudioSource pooled in sources)
                Assert.Equal(0.995, Host.Peak(Host.Render(pooled.Source, Host.Block(0.25f))), 3);
        }

        [Fact]
        public void TailAndReverbPools_AreBoosted_ReverbClampedTo30Db_OthersLeftAlone()
        {
            // 0.25 × 1.995 (6 dB tail boost) ≈ 0.499; for the reverb pool, 0.25 × 7.943 (18 dB) ≈
            // 1.986.
            Assert.Equal(0.499, LoadedPlugin.RenderPooled(FVRPooledAudioType.DistantGunfire), 3);
            Assert.Equal(1.986, LoadedPlugin.RenderPooled(FVRPooledAudioType.ReverbShort), 3);
            Api.TailBoostDb = 24f; // 24 + 12 dB is clamped to 30 dB
            // 0.25 × 10^(30/20) ≈ 0.25 × 31.62 ≈ 7.906.
            Assert.Equal(7.906, LoadedPlugin.RenderPooled(FVRPooledAudioType.ReverbLarge), 3);
            Api.TailBoostDb = 6f;
            // Puts back the default tail boost first; a Generic pool's source must carry no
            // SourceBoost.
            Assert.Null(LoadedPlugin.Pool(FVRPooledAudioType.Generic).ActiveSources[0].gameObject.GetComponent<SourceBoost>());
        }

        [Fact]
        public void ShotClipPlayedOnPlainSource_IsTaggedAsShot()
        {
            var shot = new AudioClip { name = "Shot_Suppressed" };
            var gun = new GameObject("Rifle").AddComponent<FVRFireArm>();
            gun.AudioClipSet = new FVRFirearmAudioSet { Shots_Suppressed = new AudioEvent() };
            gun.AudioClipSet.Shots_Suppressed.Clips.Add(shot);
            gun.gameObject.SendMessage("Awake");
            AudioSource played = Plain(shot), delayed = Plain(shot), other = Plain(new AudioClip { name = "Footstep" });
            // A source from the tail pool that is given a shot clip; the test expects the tail
            // kind to win over the clip.
            AudioSource tail = LoadedPlugin.Pool(FVRPooledAudioType.DistantGunfire).SourceQueue_Disabled.Peek().Source;
            tail.clip = shot;

            played.Play();
            // The delayed Play(ulong) must tag the source just as Play() does.
            delayed.Play(4800UL);
            other.Play();
            tail.Play();

            Assert.Equal(SourceBoost.KindShot, played.gameObject.GetComponent<SourceBoost>().Kind);
            Assert.Equal(SourceBoost.KindShot, delayed.gameObject.GetComponent<SourceBoost>().Kind);
            // A clip that is in no firearm's shot set gets no tag.
            Assert.Null(other.gameObject.GetComponent<SourceBoost>());
            Assert.Equal(SourceBoost.KindTail, tail.gameObject.GetComponent<SourceBoost>().Kind);
        }

        private static AudioSource Plain(AudioClip clip)
        {
            var source = new GameObject("One-shot").AddComponent<AudioSource>();
            source.clip = clip;
            return source;
        }

        [Fact]
        public void Limiter_OnActiveListener_KeepsBalance_FollowsSwitches()
        {
            Host.Frame(1.25f);
            // Left channel at 1.5, right at 0.75: the limited left peak should be 0.909, and a
            // right-to-left ratio still at 0.5 shows that one gain is applied to both channels.
            float[] block = Host.Render(Host.Listener, Host.Block(1.5f, 0.5f));
            Assert.Equal(0.909, Host.Peak(block, 0, 2), 3);
            Assert.Equal(0.5, Host.Peak(block, 1, 2) / Host.Peak(block, 0, 2), 4);

            Plugin.LimiterEnabled.Value = false;
            // With the limiter setting off, or the whole plug-in off through Api, the block passes
            // unchanged at 1.5.
            Assert.Equal(1.5, Host.Peak(Host.Render(Host.Listener, Host.Block(1.5f))), 4);
            Plugin.LimiterEnabled.Value = true;
            Api.Enabled = false;
            Assert.Equal(1.5, Host.Peak(Host.Render(Host.Listener, Host.Block(1.5f))), 4);
            Api.Enabled = true;

            // A lost listener is replaced by the active one at the next check.
            Host.Listener.gameObject.SetActive(false);
            var spectator = new GameObject("Spectator Camera").AddComponent<AudioListener>();
            Host.Frame(1.25f);
            // The main listener's object is inactive, so after one frame the spectator's object
            // should hold the PeakMeter.
            Assert.NotNull(spectator.gameObject.GetComponent<PeakMeter>());
            // Makes the main listener the only active one again for the other tests.
            spectator.gameObject.SetActive(false);
            Host.Listener.gameObject.SetActive(true);
        }

        [Fact]
        public void EnvironmentResponse_RaisesDecayToFloor_OffOrUnlistedWritesGameDecay()
        {
            SM.ReverbSettings rs = Host.Reverb;
            // The City_Small floor of 3.2 s is above 1.5 × 1.8 = 2.7 s, so the floor wins.
            Assert.Equal(3.2f, Decay()); // City_Small floor over 1.5 s x 1.8
            Plugin.TailLength.Value = 4f;
            // 1.5 × 4 = 6 s, above the floor.
            Assert.Equal(6f, Decay());
            rs.DecayTime = 3f;
            // 3 × 4 would be 12 s, but 10 s is expected, so the result is held at 10 s.
            Assert.Equal(10f, Decay());
            GM.CurrentPlayerBody.SoundEnvironment = FVRSoundEnvironment.None;
            // With no environment, the game's 3 s reaches the mixer unchanged.
            Assert.Equal(3f, Decay());
            GM.CurrentPlayerBody.SoundEnvironment = FVRSoundEnvironment.City_Small;
            Assert.Equal(10f, Decay());
            Plugin.EnvironmentResponseEnabled.Value = false; // the setting change alone writes the game's decay back
            // Read straight from the mixer without calling UpdateMixerParams, so the value must
            // have been written by the setting change itself.
            rs.MasterMixer.GetFloat("MReverb_DecayTime", out float decay);
            Assert.Equal(3f, decay);
            rs.MasterMixer.GetFloat("MReverb_Reverb", out float wet);
            Assert.Equal(rs.Reverb, wet);

            // Puts back the defaults the other tests assume: response on, multiplier 1.8, game
            // decay 1.5 s.
            Plugin.EnvironmentResponseEnabled.Value = true;
            Plugin.TailLength.Value = 1.8f;
            rs.DecayTime = 1.5f;
        }

        private static float Decay()
        {
            // Runs the game's update and reads back what reached the mixer, so the result includes
            // whatever the plug-in does around that call.
            Host.Reverb.UpdateMixerParams();
            Host.Reverb.MasterMixer.GetFloat("MReverb_DecayTime", out float decay);
            return decay;
        }

        [Fact]
        public void Monitor_KeyTogglesOverlay_ThatShowsHeldPeakAndClippedSamples()
        {
            Host.Frame(1.25f, KeyCode.F6);
            Assert.True(MeterOverlay.Visible);
            float[] block = Host.Block(1.5f);
            // Counted before rendering, because rendering may change the array in place.
            int over = block.Count(v => v > 1f || v < -1f);
            // The limiter is off so that the 1.5 peak reaches the meter unchanged: 20·log10(1.5) ≈
            // 3.5 dBFS, both for the mix in and for the output.
            Plugin.LimiterEnabled.Value = false; // metered, not limited
            Assert.Equal(1.5, Host.Peak(Host.Render(Host.Listener, block)), 4);
            Plugin.LimiterEnabled.Value = true;
            // The overlay is drawn in OnGUI during the frame, and the stub's GUI.Label writes it
            // to the console, so the captured output holds the overlay text.
            string overlay = LoadedPlugin.Captured(() => Host.Frame(1.25f));
            Assert.Contains("Mix in: 3.5 dBFS", overlay);
            Assert.Contains("Out: 3.5 dBFS", overlay);
            Assert.Contains("Samples over full scale/s: " + over, overlay);
            Host.Frame(0.1f, KeyCode.F6);
            Assert.False(MeterOverlay.Visible);
        }

        [Fact]
        public void ApiChange_MovesChainParamsAndCfg()
        {
            Api.GunShotBoostDb = 6f;
            Assert.Equal(1.995, ChainParams.ShotGain, 3);
            // Each Value change saves the cfg, so the new line is on disk at once.
            Assert.Contains("Gun Shot Boost (dB) = 6", m_plugin.Cfg);
            Api.GunShotBoostDb = 12f;
            Api.Enabled = false;
            Assert.False(ChainParams.Enabled);
            // Booleans are written in lower case; the next line restores the default.
            Assert.Contains("Enabled = false", m_plugin.Cfg);
            Api.Enabled = true;
        }
    }
}
