using UnityEngine;

namespace NeverTooLoud
{
    /// <summary>
    /// Gain knobs for the audio chain. The source boost reads them per buffer block
    /// with no allocation.
    /// </summary>
    internal static class ChainParams
    {
        /// <summary>
        /// Written from the main thread and read per audio block on the audio thread, hence
        /// volatile fields.
        /// </summary>
        public static volatile bool Enabled = false;
        public static volatile bool Metering = false;
        public static volatile bool Limiter = true;
        /// <summary>
        /// Linear factor: a boost of +6 dB gives about 1.995, 0 dB gives 1.0.
        /// </summary>
        public static volatile float ShotGain = 1.0f;               // linear, from GunShot Boost dB
        public static volatile float TailGain = 1.0f;               // linear, from Tail Boost dB
        public static volatile float ReverbGain = 1.0f;             // linear
        public static volatile int SampleRate = 48000;
    }
}
