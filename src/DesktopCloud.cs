/*
 * Talks to the cloud file store over HTTP. It reads the shared desktop settings, the viewer count
 * and the read receipts, and it uploads rendered frames, an update package and the current
 * countdown. Every upload goes through UploadFile with one of three fixed codes. Every read goes
 * through GetFile, which turns a 404 into null so that each fetcher can return its own empty
 * value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace LanleZa
{
    // 星河服务器：一个文件库。POST {CloudUrl}/upload?code=&name= 存文件，GET {CloudUrl}/files/NAME 取文件。
    // 每个调用失败都抛异常，由调用方接住。
    internal static class DesktopCloud
    {
        const string FrameCode = "YOUR_FRAME_UPLOAD_CODE";
        const string UpdateCode = "YOUR_UPDATE_UPLOAD_CODE";
        const string ConfigCode = "YOUR_CONFIG_UPLOAD_CODE";
        const int TimeoutMs = 15000;

        /// <summary>
        /// TrimEnd removes any trailing slashes from CloudUrl, so a base with or without one gets
        /// exactly one slash before files.
        /// </summary>
        static string FileUrl(Cfg cfg, string name) { return cfg.CloudUrl.TrimEnd('/') + "/files/" + name; }

        public static string ScoutUrl(Cfg cfg) { return FileUrl(cfg, "scout.json"); }

        // 云端没有这个文件（404）时返回 null
        static string GetFile(Cfg cfg, string name)
        {
            try { return Http.GetString(FileUrl(cfg, name), TimeoutMs); }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
        }

        public static void UploadFile(Cfg cfg, string code, byte[] bytes, string name, string mime)
        {
            // Both the code and the file name are percent-encoded, so spaces or ampersands cannot
            // break the query string.
            string url = cfg.CloudUrl.TrimEnd('/') + "/upload?code=" + Uri.EscapeDataString(code) + "&name=" + Uri.EscapeDataString(name);
            Http.Post(url, bytes, mime, TimeoutMs);
        }

        public static DesktopSettings FetchSettings(Cfg cfg)
        {
            string json = GetFile(cfg, DesktopSettings.FileName);
            return json == null ? null : DesktopSettings.Parse(json);
        }

        // 没开园区雷达的观看端数，由观看端写到云端
        public static int FetchScoutAlt(Cfg cfg)
        {
            string s = GetFile(cfg, "scout_alt.txt");
            // A missing file reads as 0, while text that is not an integer makes int.Parse throw.
            return s == null ? 0 : int.Parse(s.Trim());
        }

        // 已读回执：一行一个气泡 id
        public static HashSet<string> FetchRepliedNotes(Cfg cfg)
        {
            HashSet<string> ids = new HashSet<string>();
            string s = GetFile(cfg, "replied_notes.txt");
            if (s == null) return ids;
            foreach (string line in s.Split('\n'))
                if (line.Trim().Length > 0) ids.Add(line.Trim());
            return ids;
        }

        public static void PublishFrame(Cfg cfg, byte[] jpg) { UploadFile(cfg, FrameCode, jpg, "desktop.jpg", "image/jpeg"); }
        public static void PublishFrame4K(Cfg cfg, byte[] jpg) { UploadFile(cfg, FrameCode, jpg, "desktop_4k.jpg", "image/jpeg"); }
        public static void PublishFrameNoScout(Cfg cfg, byte[] jpg) { UploadFile(cfg, FrameCode, jpg, "desktop_noscout.jpg", "image/jpeg"); }
        public static void PublishFrame4KNoScout(Cfg cfg, byte[] jpg) { UploadFile(cfg, FrameCode, jpg, "desktop_4k_noscout.jpg", "image/jpeg"); }

        // 把程序自身的文件打成 client_update.zip 上传；本机配置、设置和日志不在其中
        public static string PublishUpdate(Cfg cfg, string baseDir)
        {
            string[] patterns = { "*.exe", "*.dll", "*.runtimeconfig.json", "*.deps.json" };
            MemoryStream ms = new MemoryStream();
            int n = 0;
            // leaveOpen is true because disposing the archive writes its central directory into
            // ms. The bytes are therefore taken only after the using block ends.
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (string p in patterns)
                    foreach (string f in Directory.GetFiles(baseDir, p))
                    {
                        zip.CreateEntryFromFile(f, Path.GetFileName(f));
                        n++;
                    }
            }
            // When no files match, nothing is uploaded and the returned message says so.
            if (n == 0) return "客户端升级包未发布：程序目录里没有程序文件";
            UploadFile(cfg, UpdateCode, ms.ToArray(), "client_update.zip", "application/zip");
            // The size is whole kilobytes from integer division, so a 1500-byte zip reports 1 KB.
            return "客户端升级包已发布 · " + n + " 个文件 · " + (ms.Length / 1024) + " KB";
        }

        // 倒计时设置和大屏上正在显示的那一条
        public static void PublishCountdown(Cfg cfg, DesktopSettings s)
        {
            // The anonymous type's member names become the JSON keys, so the window fields appear
            // as LiveCdRect, LiveCdHead and so on, next to the settings fields.
            var o = new
            {
                s.Stamp, s.ShowCountdown, s.CountdownItems, s.CountdownItems2, s.CountdownQuote, s.CountdownLabel,
                DisplayWindow.LiveCdRect, DisplayWindow.LiveCdHead, DisplayWindow.LiveCdTitle, DisplayWindow.LiveCdTarget,
                DisplayWindow.LiveCdQuote, DisplayWindow.LiveCdQuoteColor, DisplayWindow.LiveCdQuoteSize
            };
            UploadFile(cfg, ConfigCode, JsonSerializer.SerializeToUtf8Bytes(o), "countdown.json", "application/json");
        }
    }
}
