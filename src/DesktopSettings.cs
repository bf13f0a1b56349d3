/*
 * Holds the desktop image settings. They are stored locally in desktop_settings.json, and the
 * cloud keeps a copy in the same field-named format. Parse serves both sources. Load refreshes
 * this same instance from the local file, so every field ends up with either the file's value or
 * the default.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace LanleZa
{
    // 桌面画面设置：程序目录下的 desktop_settings.json，云端存同样格式的一份（键名就是字段名）。
    class DesktopSettings
    {
        public bool Enabled = false;            // 只属本机
        public bool Follow = true;              // 跟随主窗口的区域
        public string RegionName = "";
        public string RegionProvs = "";         // 自选省份代码，逗号分隔
        public bool ShowBanner = true;
        public bool ShowMap = true;
        public string BannerText = "";
        public string BannerPos = "top";
        public string BannerFont = "Microsoft YaHei";
        public double BannerSize = 48;
        public string BannerColor = "#FFFFFF";
        public string BannerBg = "#0B2A4A";
        public string BannerAccent = "#FFB300";
        public double BannerSpacing = 0;
        public bool ShowRanking = true;
        public bool ShowDouyin = true;
        public bool ShowScout = true;
        public bool ShowCountdown = true;
        public string CountdownItems = "";
        public string CountdownItems2 = "";
        public string CountdownQuote = "";
        public string CountdownLabel = "";
        public bool ShowNote = true;
        public string NoteText = "";
        public string NoteSign = "";
        public string NoteItems = "";
        public int NoteLimit = 5;
        public string BgImage = "";
        public int RefreshSeconds = 3;
        public string Stamp = "";               // 后台每次保存换一个新值

        public const string FileName = "desktop_settings.json";

        // 本地文件与云端副本共用的解析
        public static DesktopSettings Parse(string json)
        {
            // The literal JSON null yields null here, and Load replaces that with a fresh default
            // object.
            return JsonSerializer.Deserialize<DesktopSettings>(json, Cfg.JsonFields);
        }

        // 每个字段都重设：文件里没有的回到默认值，文件缺失或读不了时全是默认值
        public void Load(string dir)
        {
            DesktopSettings d = null;
            try { d = Parse(File.ReadAllText(Path.Combine(dir, FileName))); }
            catch { }
            if (d == null) d = new DesktopSettings();
            // Copies every public instance field from d, overwriting this object in place instead
            // of replacing it. FileName is a constant rather than an instance field, so it is not
            // touched.
            foreach (FieldInfo f in typeof(DesktopSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
                f.SetValue(this, f.GetValue(d));
        }
    }
}
