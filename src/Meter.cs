/*
 * Turns the block-level peaks and clip totals that PeakMeter publishes from the audio thread into
 * display values on the main thread, and draws them. ChainMonitor.Tick samples the ChainMeters
 * fields and keeps decaying peak holds, a roughly per-second clipped-sample count and one verbose
 * log line per clipping burst. MeterOverlay.Draw only reads the held results, so the overlay shows
 * whatever the latest Tick computed.
 */
using UnityEngine;
using FistVR;

namespace NeverTooLoud
{
    /// <summary>
    /// Main-thread meter state and clipping-burst logging. Peak holds (1.5 s) and the
    /// 1 s sample count live here; the duck gauge stays at 0.
    /// </summary>
    internal static class ChainMonitor
    {
        private const float HoldSeconds = 1.5f;          // meter peak hold window
        private const float BurstGapSeconds = 0.5f;      // clipping burst summary after this idle

        public static float InPeakHold;                  // display only, linear
        public static float OutPeakHold;                 // display only, linear
        public static float DuckDbHold;                  // display only, always 0
        public static int ClippedLastSecond;             // display only, samples above full scale in the last window

        private static float s_inHoldT, s_outHoldT, s_duckHoldT;
        private static int s_lastClipped;
        private static int s_secondStartClipped;
        private static float s_secondStart;

        private static bool s_burst;
        private static int s_burstSamples;
        private static float s_burstStart, s_burstLast, s_burstMaxIn, s_burstMaxDuck;

        /// <summary>Updates the peak holds, the per-second clip count and the burst log.</summary>
        public static void Tick()
        {
            float now = Time.unscaledTime;
            float blockIn = ChainMeters.BlockInPeak;
            float blockOut = ChainMeters.BlockOutPeak;
            const float duckDb = 0f;

            // A hold is replaced when the new block peak is at least as high, or when the hold is
            // older than 1.5 s. For example, a hold of 0.8 set at t=10 with later blocks at 0.5
            // stays 0.8 until the first Tick after t=11.5, then drops to 0.5.
            if (blockIn >= InPeakHold || now - s_inHoldT > HoldSeconds) { InPeakHold = blockIn; s_inHoldT = now; }
            if (blockOut >= OutPeakHold || now - s_outHoldT > HoldSeconds) { OutPeakHold = blockOut; s_outHoldT = now; }
            if (duckDb >= DuckDbHold || now - s_duckHoldT > HoldSeconds) { DuckDbHold = duckDb; s_duckHoldT = now; }

            int total = ChainMeters.ClippedTotal;
            // The window closes on the first Tick at least one second after it opened, so the
            // count covers that slightly longer span. ClippedTotal is cumulative, which is why the
            // count is a difference.
            if (now - s_secondStart >= 1.0f)
            {
                ClippedLastSecond = total - s_secondStartClipped;
                s_secondStartClipped = total;
                s_secondStart = now;
            }

            // Clipping burst logging (verbose only, one summary per burst).
            int newClips = total - s_lastClipped;
            // Updated on every Tick so each clip is counted once, whether or not a burst is open.
            s_lastClipped = total;
            if (newClips > 0)
            {
                if (!s_burst)
                {
                    s_burst = true;
                    s_burstSamples = 0;
                    s_burstStart = now;
                    s_burstMaxIn = 0f;
                    s_burstMaxDuck = 0f;
                }
                s_burstSamples += newClips;
                s_burstLast = now;
            }
            if (s_burst)
            {
                if (blockIn > s_burstMaxIn) s_burstMaxIn = blockIn;
                if (duckDb > s_burstMaxDuck) s_burstMaxDuck = duckDb;
                // A burst ends once more than 0.5 s passes with no new clips. Clips at t=2.0 and
                // t=2.3 give one summary at the first Tick after 2.8, reporting a 300 ms span.
                if (now - s_burstLast > BurstGapSeconds)
                {
                    s_burst = false;
                    float inDb = LinToDb(s_burstMaxIn);
                    if (Plugin.Verbose) Plugin.Log.LogInfo(
                        $"[Mix] {s_burstSamples} input samples over full scale in {(s_burstLast - s_burstStart) * 1000f:F0} ms, input peak {inDb:F1} dBFS; peak limiter={ChainParams.Limiter}, no recovery ducking.");
                }
            }
        }

        /// <summary>
        /// Values at or below 1e-6, including 0, map to a -120 floor instead of taking the log of
        /// zero; 0.5 gives about -6.0.
        /// </summary>
        public static float LinToDb(float v) => v > 1e-6f ? 20f * Mathf.Log10(v) : -120f;
    }

    /// <summary>Main-thread IMGUI meter overlay.</summary>
    internal static class MeterOverlay
    {
        public static bool Visible;
        private static GUIStyle s_style;

        public static void Draw()
        {
            if (!Visible) return;
            // The style is built lazily because GUI.skin is only available while Unity runs GUI
            // code, so Draw must be called from OnGUI.
            if (s_style == null)
            {
                s_style = new GUIStyle(GUI.skin.label) { fontSize = 14 };
                s_style.normal.textColor = Color.white;
            }
            Rect r = new Rect(20f, 20f, 380f, 150f);
            GUI.Box(r, GUIContent.none);
            GUI.Label(new Rect(r.x + 10f, r.y + 6f, r.width - 20f, r.height - 12f),
                "Never Too Loud  " + (ChainParams.Enabled ? "ON" : "OFF") + "  no limit\n" +
                "Listener: " + Plugin.ListenerName + "\n" +
                string.Format("Mix in: {0:F1} dBFS", ChainMonitor.LinToDb(ChainMonitor.InPeakHold)) + "\n" +
                string.Format("Out: {0:F1} dBFS", ChainMonitor.LinToDb(ChainMonitor.OutPeakHold)) + "\n" +
                "Samples over full scale/s: " + ChainMonitor.ClippedLastSecond + "\n" +
                $"Tagged sources: {Tagger.TaggedCount}   audio blocks: {ChainMeters.Blocks}",
                s_style);
        }
    }
}
