using System.Linq;
using Xunit;

namespace DefinitelyNotCheats.Tests.Jobs;

public class MenuJobs : Harness
{
    [Fact]
    public void Job01_OpensShowsRootRowsAndCloses()
    {
        Open();
        Assert.True(Runner.MenuOpen);
        Assert.Contains("Undo all", Rows);
        Key("ctrl+shift+backslash");
        Assert.False(Runner.MenuOpen);
    }

    [Fact]
    public void Job30_SkipAheadAnHour()
    {
        var before = TimeOfDay.Instance.hour;
        Go("Time and ship", "Skip ahead 1 hour");
        Assert.Equal("Skipped ahead 1 hour.", Result);
        Assert.Equal(before + 1, TimeOfDay.Instance.hour);
    }
}
