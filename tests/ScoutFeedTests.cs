/*
 * Checks that ScoutFeed loads the local 服务器状态.json snapshot into its static account list and
 * counts. Also checks its status and elapsed-time text. Snapshot and TempDir are shared with
 * CloudTests.
 */
using System;
using System.IO;
using System.Text;
using LanleZa;
using Xunit;

// ScoutFeed keeps its snapshot in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ScoutFeedTests
{
    internal static string Snapshot(double ts, string firstName)
    {
        // The monitor block reports zero accounts, live and recordings, so the non-zero counts
        // asserted later can only come from the list. Account C has no elapsed field.
        return "{\"monitor\":{\"running\":true,\"paused\":false,\"accounts\":0,\"live\":0,\"recordings\":0,\"last_check\":\"12-23 10:00\"},\"ts\":" + ts +
            ",\"list\":[{\"name\":\"" + firstName + "\",\"status\":\"live\",\"recording\":true,\"elapsed\":65}," +
            "{\"name\":\"B\",\"status\":\"offline\",\"recording\":false,\"elapsed\":0},{\"name\":\"C\",\"status\":\"live\",\"recording\":false}]}";
    }

    internal static string TempDir()
    {
        // Each call makes a new, uniquely named folder under the temp path; it is not removed
        // afterwards.
        string d = Path.Combine(Path.GetTempPath(), "lanleza-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    [Fact]
    public void FetchReadsTheLocalFileAndCountsFromTheList()
    {
        string dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "服务器状态.json"), Snapshot(100, "A"), Encoding.UTF8);
        Assert.True(ScoutFeed.Fetch(new Cfg(), dir));
        Assert.Equal(new[] { "A", "B", "C" }, ScoutFeed.Accounts.ConvertAll(a => a.Name).ToArray());
        Assert.Equal(3, ScoutFeed.AccountCount);
        // A and C are live and only A is recording, giving 2 and 1.
        Assert.Equal(2, ScoutFeed.LiveCount);
        Assert.Equal(1, ScoutFeed.RecordingCount);
        Assert.True(ScoutFeed.Monitoring);
        Assert.Equal("12-23 10:00", ScoutFeed.LastCheck);

        // A snapshot with no list makes Fetch return false and leaves a non-empty LastError.
        File.WriteAllText(Path.Combine(dir, "服务器状态.json"), "{\"ts\":200}", Encoding.UTF8);
        Assert.False(ScoutFeed.Fetch(new Cfg(), dir));
        Assert.NotEqual("", ScoutFeed.LastError);
    }

    [Fact]
    public void StateAndElapsedText()
    {
        Assert.Equal("直播中", ScoutFeed.StateText("live"));
        Assert.Equal("未开播", ScoutFeed.StateText("offline"));
        Assert.Equal("异常", ScoutFeed.StateText("error"));
        Assert.Equal("未检测", ScoutFeed.StateText(""));
        Assert.Equal("00:00", ScoutFeed.ElapsedText(0));
        // Under an hour the text is mm:ss; 3725 seconds is 1 h 2 min 5 s, giving 01:02:05.
        Assert.Equal("01:02:05", ScoutFeed.ElapsedText(3725));
    }
}
