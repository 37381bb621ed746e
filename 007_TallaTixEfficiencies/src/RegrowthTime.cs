/*
 * Turns berry regrowth timestamps into a status line for the player.
 */
namespace TallaTix.Efficiencies
{
    using System;
    
    internal static class RegrowthTime
    {
        internal static string Describe(long picked, long now, float minutes, bool enabled)
        {
            if (!enabled) return "Regrowth paused";
            // A zero timestamp returns the waiting text; a timestamp of 1 forces zero seconds
            // left, which reports regrowth as due.
            if (picked == 0) return "Waiting for regrowth timer";
            // The timestamps are in ticks. For example, with 5 minutes and 120 s elapsed, 180 s
            // remain, shown as "3m 0s"; Ceiling turns 59.2 s into 60 s, shown as "1m 0s".
            var seconds = picked == 1 ? 0 : minutes * 60d - (now - picked) / (double)TimeSpan.TicksPerSecond;
            if (seconds <= 0) return "Regrowth due · waiting for the game’s next check";
            var time = TimeSpan.FromSeconds(Math.Ceiling(seconds));
            return time.TotalHours >= 1
                ? $"Berries regrow in {(long)time.TotalHours}h {time.Minutes}m"
                : time.Minutes > 0
                    ? $"Berries regrow in {time.Minutes}m {time.Seconds}s"
                    : $"Berries regrow in {time.Seconds}s";
        }
    }
}
