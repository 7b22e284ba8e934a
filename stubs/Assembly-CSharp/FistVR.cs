// Plain stand-in of the game's own types (namespace FistVR) that the plug-in uses, written from
// its callers. The game is not rebuilt: the host's part lays these out and drives them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

namespace FistVR
{
    public class ManagerSingleton<T> where T : ManagerSingleton<T>
    {
        public static T Instance;
    }

    public class SM : ManagerSingleton<SM>
    {
        public static List<AudioSourcePool> ActivePools = new List<AudioSourcePool>();

        private ReverbSettings m_reverbSettings;

        // Stand-in's own: the game lays its reverb settings out in its scene.
        public SM(ReverbSettings reverbSettings) { m_reverbSettings = reverbSettings; }

        public class ReverbSettings
        {
            public AudioMixer MasterMixer;
            public FVRSoundEnvironment Environment;
            public float DecayTime;
            public float Reverb;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void UpdateMixerParams()
            {
                MasterMixer.SetFloat("MReverb_DecayTime", DecayTime);
                MasterMixer.SetFloat("MReverb_Reverb", Reverb);
            }
        }

        public class AudioSourcePool
        {
            public FVRPooledAudioType Type;
            public Queue<FVRPooledAudioSource> SourceQueue_Disabled = new Queue<FVRPooledAudioSource>();
            public List<FVRPooledAudioSource> ActiveSources = new List<FVRPooledAudioSource>();

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void InstantiateAndEnqueue()
            {
                var go = new GameObject("Pooled " + Type);
                var pooled = go.AddComponent<FVRPooledAudioSource>();
                pooled.Source = go.AddComponent<AudioSource>();
                SourceQueue_Disabled.Enqueue(pooled);
            }
        }
    }

    public class FVRPooledAudioSource : MonoBehaviour
    {
        public AudioSource Source;
    }

    public enum FVRPooledAudioType
    {
        Generic,
        GunShotCloseDistance,
        GunShotMidDistance,
        GunShots_RigBased_One_Shots,
        DistantGunfire,
        ReverbShort,
        ReverbLarge
    }

    public enum FVRSoundEnvironment
    {
        None,
        City_Small,
        City_Large,
        Suburb,
        ValleyTown_WoodenFrameSmallWindow,
        ValleyTown_WoodenFrameLargeWindow,
        MirageTown_Interior,
        MirageTown_Interior_Kitchen,
        ValleyTown_Interior,
        Desert_Cave,
        Desert_Cave_Large,
        CastleOrCave,
        ValleyTown_Lobby,
        Brush,
        Desert_SandDunes_TimeTrial
    }

    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
    }

    public class FVRPlayerBody
    {
        // Stand-in's own: the environment that the host's part places the player in.
        public FVRSoundEnvironment SoundEnvironment;

        public FVRSoundEnvironment GetCurrentSoundEnvironment() { return SoundEnvironment; }
    }

    public class FVRFireArm : MonoBehaviour
    {
        public FVRFirearmAudioSet AudioClipSet;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Awake() { }
    }

    public class FVRFirearmAudioSet
    {
        public AudioEvent Shots_Main;
        public AudioEvent Shots_Suppressed;
        public AudioEvent Shots_LowPressure;
    }

    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
    }
}
