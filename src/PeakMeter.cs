using System;
using UnityEngine;

namespace NeverTooLoud
{
    /// <summary>
    /// Soft knee before the ceiling: linear to the knee, then asymptotic to the ceiling;
    /// Gain(peak) is the factor for a whole frame whose loudest sample exceeds the knee.
    /// </summary>
    internal static class PeakControl
    {
        internal const float Knee = 0.7079458f;            // -3 dBFS
        internal const float Ceiling = 0.9772372f;         // -0.2 dBFS

        /// <summary>
        /// Unity up to the knee; above it the output peak approaches the ceiling but never reaches
        /// it.
        /// </summary>
        internal static float Gain(float peak)
        {
            if (peak <= Knee) return 1.0f;
            float x = peak - Knee;
            float headroomRange = Ceiling - Knee;
            // Example: a peak of 1.5 gives x of about 0.792 and a headroom of about 0.269, so the
            // output peak is about 0.908 and the gain about 0.605.
            return (Knee + headroomRange * (x / (headroomRange + x))) / peak;
        }
    }

    /// <summary>
    /// Terminal peak control: each frame's loudest sample sets one gain for that frame.
    /// Does NOT hard-clip: above the knee the signal is compressed toward (never through)
    /// the ceiling. With metering on, it records the block's input and output peaks and counts
    /// samples above full scale.
    /// </summary>
    internal sealed class PeakMeter : MonoBehaviour
    {
        internal const float FullScale = 1.0f;

        void OnAudioFilterRead(float[] data, int channels)
        {
            // With the limiter and metering both off, or the chain disabled, the buffer passes
            // through untouched.
            if (channels <= 0 || !ChainParams.Enabled
                || (!ChainParams.Limiter && !ChainParams.Metering)) return; // pure pass-through

            bool metering = ChainParams.Metering;
            float blockIn = 0f, blockOut = 0f;
            int clippedInBlock = 0;

            // Each frame (one sample per channel) gets one gain, so channels keep their balance.
            for (int f = 0; f < data.Length; f += channels)
            {
                float peak = 0f;
                int end = Math.Min(data.Length, f + channels);
                for (int i = f; i < end; i++)
                {
                    float v = Mathf.Abs(data[i]);
                    if (v > peak) peak = v;
                    // Counts input samples above full scale, before the knee is applied.
                    if (metering && v > FullScale) clippedInBlock++;
                }

                // Limiter off with metering on measures only; the gain stays at 1 and the samples
                // are left unchanged.
                float gain = ChainParams.Limiter ? PeakControl.Gain(peak) : 1.0f;
                if (gain < 1.0f)
                    for (int i = f; i < end; i++) data[i] *= gain;

                if (metering)
                {
                    if (peak > blockIn) blockIn = peak;
                    float outPeak = peak * gain;
                    if (outPeak > blockOut) blockOut = outPeak;
                }
            }

            if (!metering) return;
            // Overwritten every block; the main thread samples these values and keeps its own peak
            // holds.
            ChainMeters.BlockInPeak = blockIn;
            ChainMeters.BlockOutPeak = blockOut;
            if (clippedInBlock > 0) ChainMeters.ClippedTotal += clippedInBlock;  // samples above full scale
            ChainMeters.Blocks++;
        }
    }
}
