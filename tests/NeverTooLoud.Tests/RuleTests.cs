/*
 * Tests the plugin's loudness rules: the peak limiter's gain curve, the dB ramp on tagged shot
 * sources, the monitor's input peak hold, and how pooled audio types map to boost kinds. The tests
 * change shared static state (boost settings, meters, clock), so they sit in one xUnit collection,
 * which keeps them from running in parallel.
 */
using System.Linq;
using FistVR;
using NeverTooLoud.Example;
using UnityEngine;
using Xunit;

namespace NeverTooLoud.Tests
{
    [Collection("plugin")]
    public class RuleTests
    {
        [Fact]
        public void PeakControl_UnityToKnee_UnderCeilingAbove()
        {
            Assert.Equal(1f, PeakControl.Gain(0.5f));
            Assert.Equal(1f, PeakControl.Gain(PeakControl.Knee));
            // Gain 0.606 turns a peak of 1.5 into about 0.909, below the ceiling.
            Assert.Equal(0.606, PeakControl.Gain(1.5f), 3);
            float previous = PeakControl.Knee;
            // Each limited output must be at least the previous one and no higher than Ceiling, so
            // the curve never folds back.
            foreach (float peak in new[] { 0.8f, 1f, 4f, 100f })
            {
                float output = peak * PeakControl.Gain(peak);
                Assert.InRange(output, previous, PeakControl.Ceiling);
                previous = output;
            }
        }

        [Fact]
        public void SourceBoost_RampsOverOneBlockAfterTargetChange()
        {
            var source = new GameObject("Shot").AddComponent<AudioSource>();
            Tagger.TagSource(source, SourceBoost.KindShot);
            // This render settles the source at the current boost before the target changes.
            Host.Render(source, Ones());
            Api.GunShotBoostDb = 6f;
            float[] ramp = Host.Render(source, Ones());
            float[] steady = Host.Render(source, Ones());
            Api.GunShotBoostDb = 12f;

            Assert.Equal(3.981 - (3.981 - 1.995) / Host.Frames, ramp[0], 3);
            Assert.Equal(ramp[0], ramp[1]);
            Assert.Equal(1.995, ramp[ramp.Length - 1], 3);
            Assert.All(steady, v => Assert.Equal(1.995, v, 3));
        }

        /// <summary>
        /// Frames*2 samples, so one render covers two samples per frame, and both samples of a
        /// frame share one gain.
        /// </summary>
        private static float[] Ones() => Enumerable.Repeat(1f, Host.Frames * 2).ToArray();

        [Fact]
        public void ChainMonitor_HoldsPeakFor1Point5Seconds()
        {
            ChainMeters.BlockInPeak = 1.5f;
            Time.unscaledTime += 2f;
            ChainMonitor.Tick();
            ChainMeters.BlockInPeak = 0.5f;
            Time.unscaledTime += 1f;
            // One second after the 1.5 peak, the hold still shows it. After 1.6 seconds it falls
            // to the current 0.5.
            ChainMonitor.Tick();
            Assert.Equal(1.5f, ChainMonitor.InPeakHold);
            Time.unscaledTime += 0.6f;
            ChainMonitor.Tick();
            Assert.Equal(0.5f, ChainMonitor.InPeakHold);
        }

        [Fact]
        public void Tagger_KindFor_MapsPoolTypes()
        {
            Assert.Equal(SourceBoost.KindShot, Tagger.KindFor(FVRPooledAudioType.GunShotCloseDistance));
            Assert.Equal(SourceBoost.KindShot, Tagger.KindFor(FVRPooledAudioType.GunShotMidDistance));
            Assert.Equal(SourceBoost.KindShot, Tagger.KindFor(FVRPooledAudioType.GunShots_RigBased_One_Shots));
            Assert.Equal(SourceBoost.KindTail, Tagger.KindFor(FVRPooledAudioType.DistantGunfire));
            Assert.Equal(SourceBoost.KindReverb, Tagger.KindFor(FVRPooledAudioType.ReverbShort));
            Assert.Equal(SourceBoost.KindReverb, Tagger.KindFor(FVRPooledAudioType.ReverbLarge));
            // -1 means the type gets no boost kind.
            Assert.Equal(-1, Tagger.KindFor(FVRPooledAudioType.Generic));
        }
    }
}
