// Plain stand-in of Unity's audio: sources, clips, the listener, the output settings and the mixer.
// Nothing is played; the host's part renders blocks by sending OnAudioFilterRead.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;

        // Patched by the plug-in, so never inlined past the patch.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play(ulong delay) { }
    }

    public class AudioListener : Behaviour
    {
    }

    public static class AudioSettings
    {
        // Set by the host's part.
        public static int outputSampleRate = 48000;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> m_values = new Dictionary<string, float>();

        public bool SetFloat(string name, float value)
        {
            m_values[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) { return m_values.TryGetValue(name, out value); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public static class SceneManager
    {
        public static event System.Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            if (sceneLoaded != null) sceneLoaded(new Scene { name = sceneName }, LoadSceneMode.Single);
        }
    }
}
