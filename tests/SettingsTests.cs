/*
 * Checks that DesktopSettings.Load reads and resets fields, and that a Cfg loaded from the shipped
 * config clones into an independent copy.
 */
using System;
using System.IO;
using LanleZa;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void DesktopSettingsLoadSetsFieldsAndAMissingFileBringsDefaultsBack()
    {
        string dir = ScoutFeedTests.TempDir();
        File.WriteAllText(Path.Combine(dir, "desktop_settings.json"),
            "{\"Enabled\":true,\"RegionName\":\"华南\",\"BannerSize\":36.5,\"NoteLimit\":2,\"Stamp\":\"s1\"}");
        DesktopSettings s = new DesktopSettings();
        s.Load(dir);
        Assert.True(s.Enabled);
        Assert.Equal("华南", s.RegionName);
        Assert.Equal(36.5, s.BannerSize);
        Assert.Equal(2, s.NoteLimit);
        Assert.Equal("s1", s.Stamp);

        File.Delete(Path.Combine(dir, "desktop_settings.json"));
        // Loading after the file is deleted resets every field to the defaults of a new instance
        // instead of keeping the earlier values.
        s.Load(dir);
        Assert.False(s.Enabled);
        Assert.Equal("", s.RegionName);
        Assert.Equal("", s.Stamp);
        Assert.Equal(new DesktopSettings().NoteLimit, s.NoteLimit);
    }

    [Fact]
    public void ShippedConfigLoadsAndItsCloneIsACopy()
    {
        // Reads the config copied to the test output folder; the expected banner text comes from
        // that file.
        Cfg c = Cfg.Load(AppContext.BaseDirectory);
        Assert.Equal("门店运营大屏", c.BannerText);
        // Changing a string and a bool on the clone must leave the original unchanged.
        Cfg copy = c.Clone();
        copy.BannerText = "别的";
        copy.BannerShow = !c.BannerShow;
        Assert.Equal("门店运营大屏", c.BannerText);
        Assert.NotEqual(copy.BannerShow, c.BannerShow);
    }
}
