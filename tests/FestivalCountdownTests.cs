/*
 * Checks FestivalCountdown's built-in upcoming list and its two text parsers, using fixed dates so
 * results do not depend on today.
 */
using System;
using LanleZa;
using Xunit;

public class FestivalCountdownTests
{
    [Fact]
    public void UpcomingSpecAndList2Rules()
    {
        // From 2026-12-26, the next three are 元旦, 春节 and 元宵节, with 元宵节 on 2027-02-20.
        var up = FestivalCountdown.Upcoming(new DateTime(2026, 12, 26));
        Assert.Equal(new[] { "元旦", "春节", "元宵节" }, up.ConvertAll(f => f.Name).ToArray());
        Assert.Equal(new DateTime(2027, 2, 20), up[2].Date);

        DateTime now = new DateTime(2026, 6, 15, 12, 0, 0);
        // Entries are split by ';' and fields by '|'. Month 13 and a missing date are dropped. The
        // yearless 6-1 has passed by June 15, so it becomes 2027-06-01.
        var spec = FestivalCountdown.FromSpec("直播|2026-06-15 20:00;儿童节|6-1;坏的|2026-13-01;没有日期", now);
        Assert.Equal(2, spec.Count);
        Assert.Equal("直播", spec[0].Name);
        Assert.True(spec[0].HasTime);
        Assert.Equal(new DateTime(2027, 6, 1), spec[1].Date);
        Assert.False(spec[1].HasTime);
        // An empty spec still yields three entries.
        Assert.Equal(3, FestivalCountdown.FromSpec("", now).Count);

        // Fields after the date are quote, label, colour and size. The entry at 08:00 is before
        // noon, so it is dropped. The size 30 comes back as 24.
        var l2 = FestivalCountdown.FromList2("晚会|2026-07-01|加油|副标题|#FF0000|30;过去|2026-06-15 08:00|x", now);
        Assert.Single(l2);
        Assert.Equal("加油", l2[0].Quote);
        Assert.Equal("副标题", l2[0].Label);
        Assert.Equal("#FF0000", l2[0].QuoteColor);
        Assert.Equal(24, l2[0].QuoteSize);
    }
}
