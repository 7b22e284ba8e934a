using UnityEngine;

namespace NeverTooLoud
{
    /// <summary>
    /// Per game source gain; lives on the game object of the tagged AudioSource.
    /// Gain is linear, per buffer block on the audio thread:
    /// out = in * ShotGain|TailGain|ReverbGain; a change of target ramps across one block.
    /// </summary>
    internal sealed class SourceBoost : MonoBehaviour
    {
        public const int KindShot = 0;
        public const int KindTail = 1;
        public const int KindReverb = 2;

        public volatile int Kind;

        /// <summary>
        /// Runs on the audio thread once per buffer block; data holds interleaved samples, channels
        /// per frame.
        /// </summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            float target = 1f;
            if (ChainParams.Enabled)
            {
                if (Kind == KindReverb) target = ChainParams.ReverbGain;
                else target = Kind == KindTail ? ChainParams.TailGain : ChainParams.ShotGain;
            }

            // m_gain starts at -1, so the first block jumps straight to the target instead of
            // ramping up from silence.
            if (m_gain < 0f) m_gain = target;   // first block after tag: no slide from 0
            float g = m_gain;

            int n = data.Length;
            // Steady gain: unity leaves the buffer untouched, any other value is a flat multiply.
            if (g == target)
            {
                if (g == 1.0f) return;
                for (int i = 0; i < n; i++) data[i] *= g;
                return;
            }

            // Linear ramp over the frames of this block: a target change from 1.0 to 2.0 over 512
            // frames adds about 0.00195 per frame, so the last frame is at the target.
            int frames = channels > 0 ? n / channels : n;
            float step = frames > 0 ? (target - g) / frames : 0f;
            int s = 0;
            for (int f = 0; f < frames; f++)
            {
                g += step;
                // Assumes data.Length is a whole number of frames; a trailing partial frame would
                // be left at the old gain.
                for (int ch = 0; ch < channels; ch++) data[s++] *= g;
            }
            m_gain = target;
        }

        private float m_gain = -1f;  // <0 until the first block after tagging
    }
}
