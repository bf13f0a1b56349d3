/*
 * Loads a live-stream monitor status snapshot, a logo, a map grid and countdown lists for the
 * status board. ScoutFeed.Fetch compares the cloud copy with the newest local 服务器状态.json by their
 * "ts" values, uploads the local text when it is clearly newer, and parses the chosen text with
 * regular expressions into shared static fields that the UI reads once FetchAsync's callback
 * fires. An interlocked flag lets only one Fetch run at a time. BrandLogo resolves a logo file
 * through fallback names, LatLonGrid draws meridians and Mercator-spaced parallels, and
 * FestivalCountdown turns built-in holiday dates or config strings into date-sorted countdown
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LanleZa
{
    /// <summary>抖音监控状态数据：取自本地 服务器状态.json 或云端。</summary>
    internal static class ScoutFeed
    {
        /// <summary>
        /// Set to true by each successful Parse; nothing in this class sets it back to false.
        /// </summary>
        public static bool Ok;
        public static bool Monitoring;
        public static bool Paused;
        /// <summary>
        /// The three counts come from the snapshot's top-level numbers, and Parse recomputes any of
        /// them that reads zero or less from the parsed account list.
        /// </summary>
        public static int AccountCount;
        public static int LiveCount;
        public static int RecordingCount;
        public static string LastCheck = "";
        public static string LastError = "";
        public static string Version = "";
        /// <summary>
        /// Local time of the last successful Parse; stays DateTime.MinValue until one succeeds.
        /// </summary>
        public static DateTime Updated = DateTime.MinValue;
        /// <summary>
        /// Written from whichever thread runs Fetch, so UI code reading it may see it change
        /// between frames.
        /// </summary>
        public static bool Busy;
        /// <summary>
        /// Parse swaps in a newly built list instead of editing this one, so a reader that already
        /// holds the old reference keeps a complete list.
        /// </summary>
        public static List<ScoutAccount> Accounts = new List<ScoutAccount>();
        /// <summary>
        /// 0 while idle and 1 while a Fetch is running; only changed through Interlocked calls.
        /// </summary>
        static int fetchFlag;
        /// <summary>在候选路径里找最新的 服务器状态.json。</summary>
        static string ReadLocal(string baseDir)
        {
            // Candidate order matters only for ties: a later file must be strictly newer by write
            // time to replace an earlier one.
            var cands = new List<string>();
            if (!string.IsNullOrEmpty(baseDir))
            {
                cands.Add(Path.Combine(baseDir, "服务器状态.json"));
                try
                {
                    // Trimming the trailing separator first makes GetDirectoryName return the real
                    // parent, e.g. D:\tools\board\ gives D:\tools, under which a fixed subfolder
                    // path is checked.
                    var par = Path.GetDirectoryName(baseDir.TrimEnd('\\', '/'));
                    if (!string.IsNullOrEmpty(par))
                        cands.Add(Path.Combine(par, "东西科技侦查连", "源码", "服务器状态.json"));
                }
                catch { }
            }
            // These fixed share and drive locations are checked even when baseDir is empty.
            cands.Add(@"\\share-host.example\共享文件\东西科技专用软件\东西科技侦查连\源码\服务器状态.json");
            cands.Add(@"\\share-host.example\共享文件\东西科技专用软件\东西科技侦查连\服务器状态.json");
            cands.Add(@"F:\共享文件\东西科技专用软件\东西科技侦查连\源码\服务器状态.json");
            cands.Add(@"F:\共享文件\东西科技专用软件\东西科技侦查连\服务器状态.json");
            string best = null; DateTime bestT = DateTime.MinValue;
            foreach (var c in cands)
            {
                try
                {
                    // Missing, unreadable or locked files are skipped, and so is any file without
                    // a "monitor" key, so ReadLocal returns null when no candidate qualifies.
                    if (!File.Exists(c)) continue;
                    var t = File.GetLastWriteTimeUtc(c);
                    var txt = File.ReadAllText(c, Encoding.UTF8);
                    if (txt.IndexOf("\"monitor\"", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (best == null || t > bestT) { best = txt; bestT = t; }
                }
                catch { }
            }
            return best;
        }
        /// <summary>
        /// Accepts "ts" whether it is written as a quoted string or a bare number; null or missing
        /// input yields 0.
        /// </summary>
        static double Ts(string json)
        {
            var s = Str(json, "ts"); double v;
            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
            return Num(json, "ts");
        }
        /// <summary>取较新的数据源：本机文件比云端的新时，就上传到云端。</summary>
        public static bool Fetch(Cfg cfg, string baseDir)
        {
            // A second caller arriving while a sync runs gets false at once and leaves LastError
            // and the fields untouched.
            if (Interlocked.CompareExchange(ref fetchFlag, 1, 0) != 0) return false;
            Busy = true; LastError = "";
            try
            {
                bool ok = false;
                string web = null;
                // The tick count in the query string makes each request URL unique; any failure,
                // including a missing CloudUrl, leaves web null so the local file decides.
                try { if (cfg != null && !string.IsNullOrEmpty(cfg.CloudUrl)) web = Http.GetString(DesktopCloud.ScoutUrl(cfg) + "?t=" + DateTime.Now.Ticks, 8000); }
                catch { web = null; }
                double wt = Ts(web);
                string local = ReadLocal(baseDir);
                double lt = Ts(local);

                string use = web;
                // Local text wins only when there is no cloud text or its ts is more than 1.0
                // ahead; e.g. cloud ts 100 with local 100.5 keeps the cloud copy, while local
                // 101.5 uses and uploads the local copy.
                if (local != null && (web == null || lt > wt + 1.0))
                {
                    use = local;
                    // LastUpload is set only when UploadFile returns without throwing; upload
                    // errors do not affect the parse that follows.
                    try { DesktopCloud.UploadFile(cfg, "YOUR_SCOUT_UPLOAD_CODE", Encoding.UTF8.GetBytes(local), "scout.json", "application/json"); LastUpload = DateTime.Now; }
                    catch { }
                }
                if (use != null) ok = Parse(use);
                // If the chosen local text fails to parse, the cloud text gets a second chance.
                if (!ok && web != null && use != web) ok = Parse(web);
                if (!ok) LastError = "未取到东西服务器的抖音监控数据";
                return ok;
            }
            catch (Exception ex) { LastError = "同步异常：" + ex.Message; return false; }
            finally { Busy = false; Interlocked.Exchange(ref fetchFlag, 0); }
        }
        public static void FetchAsync(Cfg cfg, string baseDir, Action done)
        {
            // Both Fetch and done run on this background thread, so a callback that touches WPF
            // elements has to go through the Dispatcher.
            var t = new Thread(() => { try { Fetch(cfg, baseDir); } catch { } if (done != null) { try { done(); } catch { } } });
            t.IsBackground = true; t.Start();
        }
        static bool Parse(string json)
        {
            // Text without a "monitor" key is rejected before any field changes, so a bad source
            // leaves the previous snapshot in place.
            if (string.IsNullOrEmpty(json) || json.IndexOf("\"monitor\"", StringComparison.OrdinalIgnoreCase) < 0) return false;
            Monitoring = Bool(json, "running");
            Paused = Bool(json, "paused");
            AccountCount = (int)Num(json, "accounts");
            LiveCount = (int)Num(json, "live");
            RecordingCount = (int)Num(json, "recordings");
            LastCheck = Str(json, "last_check");
            Version = Str(json, "version");
            if (LastCheck.Length == 0) LastCheck = Str(json, "ts_text");
            var list = new List<ScoutAccount>();
            // The pattern matches only brace pairs with no nested braces, so each innermost JSON
            // object is examined and those carrying a "name" key become accounts.
            foreach (Match obj in Regex.Matches(json, @"\{[^{}]*\}"))
            {
                var s = obj.Value;
                if (s.IndexOf("\"name\"", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var a = new ScoutAccount();
                a.Name = Str(s, "name");
                a.Status = Str(s, "status");
                a.Recording = Bool(s, "recording");
                a.Elapsed = (int)Num(s, "elapsed");
                if (a.Name.Length == 0) a.Name = "未命名账号";
                list.Add(a);
            }
            Accounts = list;
            // Example: counts of 0 with three accounts, two of them "live", give AccountCount 3
            // and LiveCount 2.
            if (AccountCount <= 0) AccountCount = list.Count;
            if (RecordingCount <= 0) { int r = 0; foreach (var a in list) if (a.Recording) r++; RecordingCount = r; }
            if (LiveCount <= 0) { int l = 0; foreach (var a in list) if (a.Status == "live") l++; LiveCount = l; }
            Updated = DateTime.Now;
            Ok = true;
            return true;
        }
        static string Str(string json, string key)
        {
            // Takes the first occurrence of the key anywhere in the text, whatever object it sits
            // in, and stops at the first double quote; a missing key gives "".
            var m = Regex.Match(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]*)\"");
            if (!m.Success) return "";
            return m.Groups[1].Value.Replace("\\/", "/");
        }
        static double Num(string json, string key)
        {
            // Matches plain decimals only, with no exponent, and reads them with the invariant
            // culture; a missing key gives 0.
            var m = Regex.Match(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*(-?[0-9]+(?:\\.[0-9]+)?)");
            double v;
            if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
            return 0;
        }
        static bool Bool(string json, string key)
        {
            // Only lowercase true counts; a missing key or any other value gives false.
            var m = Regex.Match(json ?? "", "\"" + Regex.Escape(key) + "\"\\s*:\\s*(true|false)");
            return m.Success && m.Groups[1].Value == "true";
        }
        /// <summary>
        /// Any status other than the three known ones, including an empty one, reads as not yet
        /// checked.
        /// </summary>
        public static string StateText(string status)
        {
            if (status == "live") return "直播中";
            if (status == "offline") return "未开播";
            if (status == "error") return "异常";
            return "未检测";
        }
        public static string ElapsedText(int sec)
        {
            if (sec <= 0) return "00:00";
            // Example: 3725 seconds gives 01:02:05; 100 hours or more simply shows more hour
            // digits.
            int h = sec / 3600, m = (sec % 3600) / 60, s = sec % 60;
            return h.ToString("00") + ":" + m.ToString("00") + ":" + s.ToString("00");
        }
        /// <summary>
        /// Local time of the last upload that returned without an exception; DateTime.MinValue
        /// until then.
        /// </summary>
        public static DateTime LastUpload = DateTime.MinValue;
    }

    /// <summary>Logo 放在程序目录，支持 logo.png / logo.ico / logo.jpg，以及配置里的文件名。加载失败时返回 null。</summary>
    internal static class BrandLogo
    {
        public static Image Make(string baseDir, string file, double heightDip)
        {
            // Returns null when no logo file resolves, so callers must handle a missing logo.
            var src = Load(baseDir, file, heightDip);
            if (src == null) return null;
            return new Image { Source = src, Height = heightDip, Stretch = System.Windows.Media.Stretch.Uniform };
        }

        public static ImageSource Load(string baseDir, string file, double heightDip)
        {
            try
            {
                string path = file;
                // An empty or blank name falls back to logo.png, and a relative name is resolved
                // against baseDir.
                if (path == null || path.Trim().Length == 0) path = "logo.png";
                if (!Path.IsPathRooted(path)) path = Path.Combine(baseDir, path.Trim());
                if (!File.Exists(path))
                {
                    // When the resolved file is missing, the first existing name in this order is
                    // used instead.
                    string[] alt = { "logo.png", "logo.ico", "logo.jpg", "obvano.png" };
                    path = null;
                    foreach (string name in alt)
                    {
                        string c = Path.Combine(baseDir, name);
                        if (File.Exists(c)) { path = c; break; }
                    }
                    if (path == null) return null;
                }
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole file during EndInit, so the stream is not held open after
                // loading.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(path);
                // Decoding at three times the display height keeps the image sharp at higher DPI;
                // e.g. 40 DIP decodes to 120 pixels.
                bmp.DecodePixelHeight = (int)Math.Round(heightDip * 3);
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from threads other than the one
                // that built it.
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }
    }

    internal class LatLonGrid : FrameworkElement
    {
        /// <summary>
        /// Draws 11 vertical lines at equal twelfths of the width and horizontal lines at 5-degree
        /// latitudes spaced by the Mercator projection, with every third meridian and every
        /// 10-degree parallel drawn in the stronger pen.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Below 20 pixels in either direction the grid would be noise, so nothing is drawn.
            if (w < 20 || h < 20) return;
            var faint = new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(18, 90, 114, 128)), 0.7); faint.Freeze();
            var bold = new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromArgb(34, 107, 134, 150)), 0.9); bold.Freeze();
            for (int i = 1; i < 12; i++)
            {
                // Adding 0.5 after rounding puts each thin line on a pixel centre so it renders
                // crisply; e.g. width 600 and i = 3 give x = 150.5.
                double x = Math.Round(i * w / 12.0) + 0.5;
                var p = (i % 3 == 0) ? bold : faint;
                dc.DrawLine(p, new System.Windows.Point(x, 0), new System.Windows.Point(x, h));
                // Major meridians also get short 6-pixel ticks at the top and bottom edges.
                if (i % 3 == 0) { dc.DrawLine(p, new System.Windows.Point(x, 0), new System.Windows.Point(x, 6)); dc.DrawLine(p, new System.Windows.Point(x, h - 6), new System.Windows.Point(x, h)); }
            }
            // The vertical span runs from 28 to 60 degrees latitude, so 60 lands at the top edge
            // and is skipped by the 2-pixel edge check.
            double my0 = Merc(28), my1 = Merc(60);
            for (double lat = 30; lat <= 60; lat += 5)
            {
                // Example with height 400: Merc(28)≈0.509, Merc(60)≈1.317 and Merc(30)≈0.549 give
                // f≈0.049, so the 30-degree line sits at y = 380.5.
                double f = (Merc(lat) - my0) / (my1 - my0);
                double y = Math.Round(h - f * h) + 0.5;
                if (y < 2 || y > h - 2) continue;
                // 30, 40 and 50 count as major lines, while 35, 45 and 55 are faint.
                bool maj = Math.Abs(lat % 10) < 0.001;
                var p = maj ? bold : faint;
                dc.DrawLine(p, new System.Windows.Point(0, y), new System.Windows.Point(w, y));
                if (maj) { dc.DrawLine(p, new System.Windows.Point(0, y), new System.Windows.Point(6, y)); dc.DrawLine(p, new System.Windows.Point(w - 6, y), new System.Windows.Point(w, y)); }
            }
        }
        /// <summary>
        /// Mercator y coordinate for a latitude in degrees: ln(tan(45° + lat/2)).
        /// </summary>
        internal static double Merc(double lat) { return Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360.0)); }
    }

    /// <summary>一条节日信息：名称 + 公历日期 + 是否带具体时间（带时间代表直播预约）。</summary>
    internal class FestivalInfo
    {
        public string Name;
        public DateTime Date;
        public bool HasTime;
        public string Quote = "";          // 弹窗里大号显示的话
        public int QuoteSize;              // 大号字字号（像素）；0 = 用默认
        public string Label = "";          // 副小标题
        public string QuoteColor = "";     // 大号字颜色
        public FestivalInfo(string name, DateTime date, bool hasTime) { Name = name; Date = date; HasTime = hasTime; }
    }

    /// <summary>倒计时数据：节日、直播预约。</summary>
    internal static class FestivalCountdown
    {
        // 春节（正月初一）公历日期查表，2025-2035。
        static readonly int[] CnyYear = {2025,2026,2027,2028,2029,2030,2031,2032,2033,2034,2035};
        /// <summary>
        /// Indexes line up with CnyYear; years outside that table get no 春节 or 元宵节 entries.
        /// </summary>
        static readonly int[] CnyMonth= {1,2,2,1,2,2,1,2,1,2,2};
        static readonly int[] CnyDay  = {29,17,6,26,13,3,23,11,31,19,8};

        /// <summary>返回今年+明年+后年 未来节日公历日期，按日期升序，最多 3 项。</summary>
        public static List<FestivalInfo> Upcoming(DateTime today)
        {
            // Example: on 2026-12-26 the result is 2027-01-01, 2027-02-06 (春节) and 2027-02-20
            // (元宵节, 14 days later).
            var all = new List<FestivalInfo>();
            for (int y = today.Year; y <= today.Year + 2; y++)
            {
                Add(all, "元旦", y, 1, 1);
                Add(all, "劳动节", y, 5, 1);
                Add(all, "国庆节", y, 10, 1);
                Add(all, "圣诞节", y, 12, 25);
                for (int i = 0; i < CnyYear.Length; i++) if (CnyYear[i] == y)
                {
                    DateTime cny = new DateTime(y, CnyMonth[i], CnyDay[i]);
                    all.Add(new FestivalInfo("春节", cny, false));
                    all.Add(new FestivalInfo("元宵节", cny.AddDays(14), false));
                }
            }
            var future = new List<FestivalInfo>();
            // A holiday falling on today still counts as upcoming.
            foreach (var it in all) if (it.Date.Date >= today.Date) future.Add(it);
            future.Sort((a, b) => a.Date.CompareTo(b.Date));
            if (future.Count > 3) future.RemoveRange(3, future.Count - 3);
            return future;
        }

        /// <summary>解析用户配置的节日列表。格式：「名|日期;名|yyyy-MM-dd HH:mm:ss」
        /// 日期只到天（"5-1" 或 "2026-06-12"）= 节日；带时间（"2026-09-01 20:00:00"）= 直播预约。
        /// 留空则回退到 Upcoming()。最多返回 3 项。</summary>
        public static List<FestivalInfo> FromSpec(string spec, DateTime now)
        {
            var list = new List<FestivalInfo>();
            // An empty or blank spec returns the built-in list from Upcoming instead of an empty
            // one.
            if (string.IsNullOrEmpty(spec) || spec.Trim().Length == 0) return Upcoming(now);
            var parts = spec.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in parts)
            {
                var seg = raw.Trim();
                if (seg.Length == 0) continue;
                // 段内用第一个 | 分前后：前缀 = 名称，其余 = 日期。
                int p = seg.IndexOf('|');
                // Segments without a '|', or with nothing before it, are dropped.
                if (p <= 0) continue;
                string name = seg.Substring(0, p).Trim();
                string ds  = seg.Substring(p + 1).Trim();
                if (name.Length == 0) continue;
                DateTime d = DateTime.MinValue;
                bool parsed = false;
                bool hasTime = false;
                try
                {
                    // 先尝试带时间（秒或分钟）
                    string[] time_fmts = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" };
                    foreach (var fmt in time_fmts)
                    {
                        // Strings shorter than 16 characters cannot hold a date plus time, so the
                        // time formats are not tried on them.
                        if (ds.Length >= 16 && DateTime.TryParseExact(ds, fmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d))
                        {
                            parsed = true;
                            hasTime = true;
                            break;
                        }
                    }
                    // 再尝试像 2026-06-12 这种只带日期的格式
                    if (!parsed && ds.Length >= 8)
                    {
                        // A string of 8 or more characters that is not an exact yyyy-MM-dd throws
                        // here and the catch skips the whole entry, even when it looked like a
                        // date with a bad time.
                        d = DateTime.ParseExact(ds, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                        parsed = true;
                    }
                    else if (!parsed)
                    {
                        // 最后兜底「月-日」格式（固定节日，如 1-1）
                        int dash = ds.IndexOf('-');
                        int m, day;
                        if (dash <= 0 || !int.TryParse(ds.Substring(0, dash), out m) || !int.TryParse(ds.Substring(dash + 1), out day)) continue;
                        // Month-day entries land in the current year and roll to next year once
                        // passed; e.g. on 2026-06-15, "6-1" becomes 2027-06-01. An impossible day
                        // throws and is skipped.
                        d = new DateTime(now.Year, m, day);
                        if (d.Date < now.Date) d = d.AddYears(1);
                    }
                }
                catch { continue; /* 忽略格式错误的项 */ }
                // Broadcast entries must still be ahead to the minute, while day-only entries stay
                // visible through their whole day.
                if (hasTime && d < now) continue;
                if (!hasTime && d.Date < now.Date) continue;
                list.Add(new FestivalInfo(name, d, hasTime));
            }
            list.Sort((a, b) => a.Date.CompareTo(b.Date));  // 升序：最近那一条排最前
            // Only the three nearest entries are kept.
            if (list.Count > 3) list.RemoveRange(3, list.Count - 3);
            return list;
        }

        /// <summary>第二列表：`名|日期|大号字|副标题|颜色|字号;...`
        /// 日期支持 yyyy-MM-dd HH:mm:ss / yyyy-MM-dd HH:mm / yyyy-MM-dd / M-d。空字符串安全返回空表。</summary>
        public static List<FestivalInfo> FromList2(string spec2, DateTime now)
        {
            var list = new List<FestivalInfo>();
            if (string.IsNullOrEmpty(spec2) || spec2.Trim().Length == 0) return list;
            var parts = spec2.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in parts)
            {
                var seg = raw.Trim();
                if (seg.Length == 0) continue;
                var f = seg.Split('|');
                // Unlike FromSpec, every '|' splits a field, so a name containing '|' shifts the
                // later fields.
                if (f.Length < 2) continue;
                string name = f[0].Trim();
                string ds   = f[1].Trim();
                if (name.Length == 0 || ds.Length == 0) continue;
                DateTime d; bool hasTime;
                if (!ParseWhen(ds, now, out d, out hasTime)) continue;
                var fi = new FestivalInfo(name, d, hasTime);
                if (f.Length > 2) fi.Quote = f[2].Trim();
                if (f.Length > 3) fi.Label = f[3].Trim();
                if (f.Length > 4) fi.QuoteColor = f[4].Trim();
                // A positive size is capped at 24; e.g. "30" becomes 24, while "0" or text leaves
                // 0 so the default size applies.
                if (f.Length > 5) { int sz; if (int.TryParse(f[5].Trim(), out sz) && sz > 0) fi.QuoteSize = Math.Min(24, sz); }
                list.Add(fi);
            }
            // Sorted nearest first but not trimmed, so every valid future entry is returned.
            list.Sort((a, b) => a.Date.CompareTo(b.Date));
            return list;
        }

        /// <summary>解析单个日期字符串：yyyy-MM-dd HH:mm:ss / yyyy-MM-dd HH:mm / yyyy-MM-dd / M-d</summary>
        static bool ParseWhen(string ds, DateTime now, out DateTime d, out bool hasTime)
        {
            d = DateTime.MinValue; hasTime = false;
            string[] time_fmts = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm" };
            foreach (var fmt in time_fmts)
            {
                // A timed entry that already parsed but lies in the past returns false, so the
                // caller drops it rather than trying the shorter formats.
                if (ds.Length >= 16 && DateTime.TryParseExact(ds, fmt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d))
                {
                    hasTime = true;
                    return d >= now;   // 带时间的只展示未来的
                }
            }
            if (ds.Length >= 8)
            {
                // Longer strings that are not exact yyyy-MM-dd fail here instead of falling
                // through to the month-day form.
                try { d = DateTime.ParseExact(ds, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
                catch { return false; }
                return d.Date >= now.Date;
            }
            int dash = ds.IndexOf('-');
            if (dash <= 0) return false;
            int m, day;
            if (!int.TryParse(ds.Substring(0, dash), out m)) return false;
            if (!int.TryParse(ds.Substring(dash + 1), out day)) return false;
            // An impossible month or day such as 2-30 makes the constructor throw, which is
            // reported as a failed parse.
            try { d = new DateTime(now.Year, m, day); }
            catch { return false; }
            if (d.Date < now.Date) d = d.AddYears(1);
            return true;
        }

        static void Add(List<FestivalInfo> list, string name, int y, int m, int d)
        {
            DateTime dt;
            // An impossible date is silently left out of the list.
            try { dt = new DateTime(y, m, d); }
            catch { return; }
            list.Add(new FestivalInfo(name, dt, false));
        }
    }
}
