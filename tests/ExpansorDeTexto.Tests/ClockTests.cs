/*
 * Checks LicenseClock with a fake tick counter: before any server time it follows the system clock
 * but never drops below the restored time, and after Accept it counts on from the server time.
 * Also checks that a TrialSessionClock session stays active for under five minutes of ticks and
 * never past the trial's end.
 */
using ExpansorDeTexto.Services;

namespace ExpansorDeTexto.Tests;

public class ClockTests
{
    [Fact]
    public void LicenseClockFollowsTheServerOnceAccepted()
    {
        long ticks = 1_000;
        var clock = new LicenseClock(() => ticks);
        // Three days ago is behind the system clock, so no online check is needed and UtcNow is
        // the system time.
        clock.Restore(DateTime.UtcNow.AddDays(-3));
        Assert.False(clock.RequiresOnlineCheck);
        Assert.InRange(clock.UtcNow, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

        var server = new DateTime(2030, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        clock.Accept(server, 500);
        // Elapsed ticks count from requestStarted (500), not from the earlier 1_000: 90_000 ms, so
        // 90 seconds after the server time.
        ticks = 90_500;
        Assert.Equal(server.AddSeconds(90), clock.UtcNow);
        Assert.False(clock.RequiresOnlineCheck);
    }

    [Fact]
    public void ASystemClockWoundBackNeverGoesBelowTheRestoredTime()
    {
        var clock = new LicenseClock(() => 0);
        // Ten days ahead stands for a system clock wound back below what an earlier run saw.
        var restored = DateTime.UtcNow.AddDays(10);
        clock.Restore(restored);

        Assert.True(clock.RequiresOnlineCheck);
        // Exact equality holds because UtcNow returns the restored value itself while the system
        // clock is behind it.
        Assert.Equal(restored, clock.UtcNow);

        // Any accepted server time ends the need for an online check.
        clock.Accept(DateTime.UtcNow, 0);
        Assert.False(clock.RequiresOnlineCheck);
    }

    [Fact]
    public void TrialSessionLastsFiveMinutesWhileTimeRemains()
    {
        long ticks = 10_000;
        var clock = new TrialSessionClock(() => ticks);
        Assert.False(clock.IsActive);
        var server = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
        clock.Accept(server, server.AddDays(2), 10_000);

        // At 299 s after the start the session is still active, and Remaining is the trial time
        // left minus the elapsed ticks.
        ticks += 299_000;
        Assert.True(clock.IsActive);
        Assert.Equal(TimeSpan.FromDays(2) - TimeSpan.FromSeconds(299), clock.Remaining);
        // At exactly 300 s the session has ended.
        ticks += 1_000;
        Assert.False(clock.IsActive);

        // A new session whose trial ends 30 s after the server time is over 31 s later, well
        // within five minutes.
        clock.Accept(server, server.AddSeconds(30), ticks);
        ticks += 31_000;
        Assert.False(clock.IsActive);
    }
}
