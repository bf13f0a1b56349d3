/*
 * Runs DesktopCloud and ScoutFeed against a CloudStub whose folder acts as cloud storage. The
 * tests seed that folder directly to control what the client downloads, and read it back to check
 * uploads. xUnit builds a new instance for each test, so every test gets its own folder and stub,
 * and Dispose closes the stub.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LanleZa;
using Xunit;

public class CloudTests : IDisposable
{
    readonly string folder = ScoutFeedTests.TempDir();
    readonly HttpListener stub;
    /// <summary>
    /// Only CloudUrl is changed from the defaults.
    /// </summary>
    readonly Cfg cfg = new Cfg();

    public CloudTests()
    {
        // Binding port 0 lets the OS choose a free port. The probe is stopped right away so the
        // stub can listen on that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        stub = CloudStub.Start(port, folder);
        cfg.CloudUrl = "http://127.0.0.1:" + port;
    }

    public void Dispose() { stub.Close(); }

    [Fact]
    public void FrameIsPublishedAndReadBack()
    {
        byte[] jpg = { 0xFF, 0xD8, 1, 2, 3, 0xFF, 0xD9 };
        DesktopCloud.PublishFrame4K(cfg, jpg);
        // The frame must be stored byte for byte as desktop_4k.jpg.
        Assert.Equal(jpg, File.ReadAllBytes(Path.Combine(folder, "desktop_4k.jpg")));
    }

    [Fact]
    public void SettingsProbeAndReceiptsComeFromTheCloudFiles()
    {
        // With no files in the folder, the stub answers 404, and the client reports null settings
        // and a zero alt value.
        Assert.Null(DesktopCloud.FetchSettings(cfg));
        Assert.Equal(0, DesktopCloud.FetchScoutAlt(cfg));
        DesktopCloud.UploadFile(cfg, "code", Encoding.UTF8.GetBytes("{\"RegionName\":\"华南\",\"Stamp\":\"c2\"}"), "desktop_settings.json", "application/json");
        DesktopSettings s = DesktopCloud.FetchSettings(cfg);
        Assert.Equal("华南", s.RegionName);
        Assert.Equal("c2", s.Stamp);

        File.WriteAllText(Path.Combine(folder, "scout_alt.txt"), "2\n");
        // CRLF and LF line ends both split the ids, and the blank line is dropped, leaving two
        // ids.
        File.WriteAllText(Path.Combine(folder, "replied_notes.txt"), "n1\r\nn2\n\n");
        Assert.Equal(2, DesktopCloud.FetchScoutAlt(cfg));
        var ids = DesktopCloud.FetchRepliedNotes(cfg);
        Assert.Equal(2, ids.Count);
        Assert.Contains("n1", ids);
        Assert.Contains("n2", ids);
    }

    [Fact]
    public void UpdatePackageHoldsProgramFilesOnly()
    {
        string dir = ScoutFeedTests.TempDir();
        // An empty build folder produces no 已发布 message and uploads no package.
        Assert.DoesNotContain("已发布", DesktopCloud.PublishUpdate(cfg, dir));
        Assert.False(File.Exists(Path.Combine(folder, "client_update.zip")));
        File.WriteAllText(Path.Combine(dir, "LanleZa.dll"), "dll");
        File.WriteAllText(Path.Combine(dir, "LanleZa.runtimeconfig.json"), "{}");
        File.WriteAllText(Path.Combine(dir, "config.json"), "{}");
        Assert.Contains("已发布", DesktopCloud.PublishUpdate(cfg, dir));
        using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(folder, "client_update.zip")))
        {
            Assert.NotNull(zip.GetEntry("LanleZa.dll"));
            Assert.NotNull(zip.GetEntry("LanleZa.runtimeconfig.json"));
            // Of the three files written, config.json must be left out of the package.
            Assert.Null(zip.GetEntry("config.json"));
        }
    }

    [Fact]
    public void ScoutFeedKeepsANewerCloudCopyAndUploadsANewerLocalOne()
    {
        string dir = ScoutFeedTests.TempDir();
        File.WriteAllText(Path.Combine(folder, "scout.json"), ScoutFeedTests.Snapshot(100, "云端"));
        File.WriteAllText(Path.Combine(dir, "服务器状态.json"), ScoutFeedTests.Snapshot(100.5, "本机"));
        // A local snapshot only 0.5 seconds newer (100.5 against 100) does not replace the cloud
        // copy.
        Assert.True(ScoutFeed.Fetch(cfg, dir));
        Assert.Equal("云端", ScoutFeed.Accounts[0].Name);

        string local = ScoutFeedTests.Snapshot(101.5, "本机");
        File.WriteAllText(Path.Combine(dir, "服务器状态.json"), local);
        // At 101.5 the local snapshot wins, and it is uploaded unchanged as scout.json.
        Assert.True(ScoutFeed.Fetch(cfg, dir));
        Assert.Equal("本机", ScoutFeed.Accounts[0].Name);
        Assert.Equal(local, File.ReadAllText(Path.Combine(folder, "scout.json")));
    }
}
