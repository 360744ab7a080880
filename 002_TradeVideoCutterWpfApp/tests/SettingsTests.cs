/*
 * Checks that MainViewModel saves its settings as they change and reloads them in a new instance,
 * with XDG_DATA_HOME pointing settings.json into a fresh temp folder.
 */
using TradeVideoCutter.WpfApp.ViewModels;
using Xunit;

namespace TradeVideoCutter.App.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void Default_seconds_and_the_source_video_choice_survive_a_restart()
    {
        var dataHome = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tvc-app-tests-" + Guid.NewGuid().ToString("N")));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome.FullName);

        var first = new MainViewModel();
        Assert.Equal(60, first.DefaultPreSeconds);
        Assert.True(first.MoveOriginalVideo);
        first.DefaultPreSeconds = 12;
        first.DefaultPostSeconds = 34;
        // Setting RecycleOriginalVideo clears MoveOriginalVideo, as the reloaded instance shows.
        first.RecycleOriginalVideo = true;

        var second = new MainViewModel();
        Assert.Equal(12, second.DefaultPreSeconds);
        Assert.Equal(34, second.DefaultPostSeconds);
        Assert.True(second.RecycleOriginalVideo);
        Assert.False(second.MoveOriginalVideo);
        Assert.True(File.Exists(Path.Combine(dataHome.FullName, "TradeVideoCutter", "settings.json")));
    }
}
