// The host's part, shared by the start (Program.cs) and the tests: lays out the game, loads the
// plug-in as the loader does, runs frames and renders audio blocks through the stand-ins.
using System;
using FistVR;
using UnityEngine;
using UnityEngine.Audio;

namespace NeverTooLoud.Example
{
    public static class Host
    {
        public const int Frames = 256;
        public static SM.ReverbSettings Reverb;
        public static AudioListener Listener;
        public static GameObject PluginObject;

        public static void LayOutGame(FVRSoundEnvironment environment)
        {
            Reverb = new SM.ReverbSettings { MasterMixer = new AudioMixer(), DecayTime = 1.5f, Reverb = -6f };
            SM.Instance = new SM(Reverb);
            foreach (FVRPooledAudioType type in Enum.GetValues(typeof(FVRPooledAudioType)))
                SM.ActivePools.Add(Pool(type));
            GM.CurrentPlayerBody = new FVRPlayerBody { SoundEnvironment = environment };
            Listener = new GameObject("Main Camera").AddComponent<AudioListener>();
        }

        /// <summary>A pool as a scene brings it: one source queued, one playing.</summary>
        public static SM.AudioSourcePool Pool(FVRPooledAudioType type)
        {
            var pool = new SM.AudioSourcePool { Type = type };
            for (int i = 0; i < 2; i++)
            {
                var go = new GameObject(type + " " + i);
                var pooled = go.AddComponent<FVRPooledAudioSource>();
                pooled.Source = go.AddComponent<AudioSource>();
                if (i == 0) pool.SourceQueue_Disabled.Enqueue(pooled);
                else pool.ActiveSources.Add(pooled);
            }
            return pool;
        }

        /// <summary>BepInEx creates the Plugin component; Unity sends Awake, then Start.</summary>
        public static void LoadPlugin()
        {
            PluginObject = new GameObject("BepInEx_Manager");
            PluginObject.AddComponent<Plugin>();
            PluginObject.SendMessage("Awake");
            PluginObject.SendMessage("Start");
        }

        public static void Frame(float seconds, KeyCode pressed = KeyCode.None)
        {
            Time.unscaledTime += seconds;
            Input.pressedThisFrame = pressed;
            PluginObject.SendMessage("Update");
            PluginObject.SendMessage("OnGUI");
            Input.pressedThisFrame = KeyCode.None;
        }

        /// <summary>A stereo sine block, the right channel at rightScale of the left.</summary>
        public static float[] Block(float amplitude, float rightScale = 1f)
        {
            var data = new float[Frames * 2];
            for (int f = 0; f < Frames; f++)
            {
                data[2 * f] = amplitude * (float)Math.Sin(2 * Math.PI * f / 64);
                data[2 * f + 1] = rightScale * data[2 * f];
            }
            return data;
        }

        /// <summary>Runs one block through the audio filters on the component's object.</summary>
        public static float[] Render(Component component, float[] data)
        {
            component.gameObject.SendMessage("OnAudioFilterRead", data, 2);
            return data;
        }

        public static float Peak(float[] data, int start = 0, int step = 1)
        {
            float peak = 0f;
            for (int i = start; i < data.Length; i += step) peak = Math.Max(peak, Math.Abs(data[i]));
            return peak;
        }
    }
}
