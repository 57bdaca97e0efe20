using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Tests.Client;

public sealed class BarLayoutTests
{
    [Fact]
    public void BarStandsCentredAboveTheBottomOfItsMonitorsWorkArea()
    {
        var bar = BarLayout.For(BarSize.Normal);
        var width = (int)bar.Width;
        var height = (int)bar.Height;

        // A monitor left of the primary one has negative coordinates.
        var (left, top) = BarLayout.Position(new ScreenRect(-1920, 0, 0, 1040), width, height, 56);
        Assert.Equal(-1920 + (1920 - width) / 2, left);
        Assert.Equal(1040 - 56 - height, top);

        // A work area too low for bar and margin keeps the bar inside it at the top.
        Assert.Equal(300, BarLayout.Position(new ScreenRect(0, 300, 800, 340), width, height, 56).Top);
    }

    [Theory]
    [InlineData(7.9, "0:07")]
    [InlineData(3725, "62:05")]
    [InlineData(-3, "0:00")]
    public void ElapsedTimeReadsMinutesAndSeconds(double seconds, string expected) =>
        Assert.Equal(expected, BarLayout.FormatElapsed(TimeSpan.FromSeconds(seconds)));
}
