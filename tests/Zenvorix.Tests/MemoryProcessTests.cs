using Zenvorix.Services;

namespace Zenvorix.Tests;

public class MemoryWatchTests
{
    private static readonly DateTime T0 = new(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void Fires_after_15_seconds_above_the_threshold_then_not_again_for_10_minutes()
    {
        var trigger = new MemoryWatcher.Trigger();
        bool At(double seconds, double percent = 92) => trigger.Observe(true, percent, 85, T0.AddSeconds(seconds));

        Assert.False(At(0));
        Assert.False(At(10));
        Assert.True(At(15));
        Assert.False(At(30));
        Assert.False(At(15 + 599));
        Assert.True(At(15 + 600));
    }

    [Fact]
    public void A_reading_at_or_below_the_threshold_or_a_disabled_watch_restarts_the_wait()
    {
        var trigger = new MemoryWatcher.Trigger();

        Assert.False(trigger.Observe(true, 92, 85, T0));
        Assert.False(trigger.Observe(true, 85, 85, T0.AddSeconds(10)));
        Assert.False(trigger.Observe(true, 92, 85, T0.AddSeconds(20)));
        Assert.False(trigger.Observe(false, 92, 85, T0.AddSeconds(30)));
        Assert.False(trigger.Observe(true, 92, 85, T0.AddSeconds(40)));
        Assert.False(trigger.Observe(true, 92, 85, T0.AddSeconds(50)));
        Assert.True(trigger.Observe(true, 92, 85, T0.AddSeconds(55)));
    }
}

public class ProcessActionTests
{
    [Theory]
    [InlineData(4, "System")]
    [InlineData(1234, "csrss.exe")]
    [InlineData(1234, "LSASS.EXE")]
    [InlineData(-1, "zenvorix.exe")]
    public void Terminate_refuses_windows_vital_processes_and_zenvorix_itself(int pid, string image)
    {
        var key = new ProcessKey(pid == -1 ? Environment.ProcessId : pid, 0);

        Assert.Equal(TerminateResult.Protected, ProcessActions.Terminate(key, image));
    }
}
