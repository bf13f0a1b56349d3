/*
 * Keeps a board window rendered from local and cloud settings, snapshots it on a 3-second
 * DispatcherTimer and sends the frames to the cloud from thread-pool workers. Start loads cloud
 * settings, builds the renderer and starts the timer. On each tick, Capture stores a 1920x1080
 * JPEG (plus a scout-toggled variant while the probe reports Scout-Alt clients), then CloudTick
 * polls settings, the probe and read receipts, and uploads when its deadline has passed. The
 * cloudBusy flag is shared by PublishCloud and CloudTick, so only one upload batch runs at a time.
 * Status fields are written from both the timer thread and pool threads.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace LanleZa
{
    // 桌面画面模式：按设置开一个大屏渲染窗口，定时截图作为「电脑桌面」画面上传到云端。
    class DesktopSyncService
    {
        /// <summary>
        /// Used directly as the render source when Settings.Follow is true; otherwise BuildRenderer
        /// loads a separate BoardState from baseDir.
        /// </summary>
        readonly BoardState mainState;
        /// <summary>
        /// Cloned for every renderer build. A null config or an empty CloudUrl turns off every
        /// cloud step: uploads, settings pulls, the probe and the receipt pull.
        /// </summary>
        readonly Cfg mainCfg;
        readonly string baseDir;
        DisplayWindow renderer;
        DispatcherTimer timer;
        public DesktopSettings Settings;
        public bool Running { get { return running; } }
        bool running;
        byte[] lastFrame;
        /// <summary>
        /// Reset to null by every Capture, so a stale variant is never uploaded once the probe
        /// count drops to zero.
        /// </summary>
        byte[] lastFrameNoScout;
        public byte[] LastFrame { get { return lastFrame; } }     // 最近一帧快照
        public string CloudUrl { get { return mainCfg == null ? "" : mainCfg.CloudUrl; } }
        /// <summary>
        /// Written by a pool worker in RefreshScoutProbe and read on the timer thread by Capture
        /// and the upload paths.
        /// </summary>
        volatile int scoutAltClients;             // 主机探测：大于 0 表示有 Scout-Alt 客户端
        DateTime nextScoutProbe = DateTime.MinValue;

        public string Status = "未启动";
        public volatile string CloudStatus = "尚未上传到星河服务器";
        public volatile string UpdateStatus = "客户端升级包尚未发布";
        public volatile string CloudError = "";
        public DateTime CloudLast = DateTime.MinValue;
        DateTime nextCloudUpload = DateTime.MinValue;
        /// <summary>
        /// 0 means idle and 1 means an upload batch is running. It is taken with CompareExchange
        /// and always released in the worker's finally block.
        /// </summary>
        int cloudBusy;
        DateTime nextCloudPull = DateTime.MinValue;
        DateTime nextConfigUpload = DateTime.MinValue;
        string lastConfigSig = "";

        // 云端已确认已读的气泡 id 集合
        static System.Collections.Generic.HashSet<string> repliedNotes = new System.Collections.Generic.HashSet<string>();
        public static System.Collections.Generic.HashSet<string> RepliedNotes { get { return repliedNotes; } }
        System.DateTime nextReplyPull = System.DateTime.MinValue;

        /// <summary>
        /// Only loads local settings from dir; nothing runs until Start is called.
        /// </summary>
        public DesktopSyncService(BoardState state, Cfg cfg, string dir)
        {
            mainState = state;
            mainCfg = cfg;
            baseDir = dir;
            Settings = new DesktopSettings();
            Settings.Load(dir);
        }

        public void Start()
        {
            // Stopping first means a repeated Start never leaves a second timer or window alive.
            Stop();
            if (!Settings.Enabled)
            {
                Status = "桌面同步未启用";
                return;
            }
            // 启动时先向云端拉一次统一设置，客户端与 Web 后台永远读同一份
            try
            {
                // A failed or null fetch leaves the settings loaded from disk in place, because
                // the exception is swallowed.
                DesktopSettings fromCloud = DesktopCloud.FetchSettings(mainCfg);
                if (fromCloud != null)
                {
                    // 启用开关只属本机，不从云端覆盖
                    fromCloud.Enabled = Settings.Enabled;
                    Settings = fromCloud;
                }
            }
            catch { }
            try
            {
                BuildRenderer();
                timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(3);
                // Capture runs before CloudTick, so an upload on this tick sends the frame that
                // was just taken.
                timer.Tick += delegate { Capture(); CloudTick(); };
                timer.Start();
                // Set before the first Capture, since Capture returns at once while running is
                // false.
                running = true;
                Capture();
                // The first publish ignores nextCloudUpload and also uploads the client update
                // package.
                PublishCloud();
                Status = "桌面画面已启动 · 自动上传星河服务器";
            }
            catch (Exception ex)
            {
                running = false;
                Status = "桌面画面启动失败：" + ex.Message;
                // Clears whatever part of the timer or renderer was built before the failure.
                Stop();
            }
        }

        // 运行中也定时向云端拉统一设置：后台一改，客户端下一拍就重建渲染
        void PullCloudSettings()
        {
            // Throttled to one fetch per 3 seconds; CloudTick calls this on every tick.
            if (DateTime.Now < nextCloudPull) return;
            nextCloudPull = DateTime.Now.AddSeconds(3);
            try
            {
                DesktopSettings fromCloud = DesktopCloud.FetchSettings(mainCfg);
                if (fromCloud == null) return;
                // A matching non-empty stamp means nothing changed. An empty cloud stamp never
                // matches, so the renderer is rebuilt on every pull.
                if (fromCloud.Stamp.Length > 0 && fromCloud.Stamp == Settings.Stamp) return;
                fromCloud.Enabled = Settings.Enabled;
                Settings = fromCloud;
                // The old window is closed before BuildRenderer, so only one renderer exists at a
                // time.
                if (renderer != null)
                {
                    try { renderer.Close(); } catch { }
                    renderer = null;
                }
                BuildRenderer();
                Capture();
                // PublishCloud returns early if an upload is already running; the cleared deadline
                // then lets the next CloudTick push the new picture straight away.
                nextCloudUpload = DateTime.MinValue;      // 配置一改立刻把新画面推上去
                PublishCloud();
            }
            catch { }
        }

        public void Stop()
        {
            running = false;            // 先翻正在运行标志
            if (timer != null) { timer.Stop(); timer = null; }
            if (renderer != null)
            {
                try { renderer.Close(); } catch { }
                renderer = null;
            }
        }

        public void Restart()
        {
            Stop();
            // Disk settings are reloaded first, and Start may then replace them with the cloud
            // copy.
            Settings.Load(baseDir);
            Start();
        }

        void BuildRenderer()
        {
            // Works on a clone, so the desktop overrides below never change the main window's
            // config.
            Cfg s = mainCfg.Clone();
            s.BannerShow = Settings.ShowBanner;
            s.MapShow = Settings.ShowMap;
            if (!string.IsNullOrEmpty(Settings.BannerText)) s.BannerText = Settings.BannerText;
            s.BannerPosition = Settings.BannerPos;
            s.BannerFont = Settings.BannerFont;
            s.BannerFontSize = Settings.BannerSize;
            s.BannerFg = Settings.BannerColor;
            s.BannerBg = Settings.BannerBg;
            s.BannerAccent = Settings.BannerAccent;
            s.BannerSpacing = Settings.BannerSpacing;
            s.RankingShow = Settings.ShowRanking;
            s.DouyinShow = Settings.ShowDouyin;
            s.ScoutShow = Settings.ShowScout;
            s.CountdownShow = Settings.ShowCountdown;
            s.CountdownItems = Settings.CountdownItems;
            s.CountdownItems2 = Settings.CountdownItems2;
            s.CountdownQuote = Settings.CountdownQuote;
            s.CountdownLabel = Settings.CountdownLabel;
            s.NoteShow = Settings.ShowNote;
            s.NoteText = Settings.NoteText;
            s.NoteSign = Settings.NoteSign;
            s.NoteItems = Settings.NoteItems;
            s.NoteLimit = Settings.NoteLimit;
            s.BgImage = Settings.BgImage ?? "";

            BoardState source;
            // In the non-follow branch the region is chosen in this order: explicit province codes
            // from RegionProvs, then a loaded region whose Name equals RegionName, then a region
            // built from the geo fields. For example, empty RegionProvs and a matching name give
            // that loaded region.
            if (Settings.Follow) source = mainState;
            else
            {
                source = new BoardState();
                source.Load(baseDir);
                source.BrandFilter = s.Brand ?? "";
                Region pick = null;
                foreach (Region r in source.Regions)
                    if (r.Name == Settings.RegionName) { pick = r; break; }
                string[] picks = BoardState.SplitCodes(Settings.RegionProvs);   // 自选省份
                if (picks.Length > 0) source.Cur = source.BuildRegionProvs(Settings.RegionName, picks, "");
                else if (pick != null) source.Cur = pick;
                else source.Cur = source.BuildRegion(s.GeoCountry, s.GeoProv, s.GeoCity, s.GeoDistrict, Settings.RegionName);
            }

            renderer = new DisplayWindow(source, s, 0, true);
            renderer.Show();
        }

        // 4K 高清截图
        byte[] CaptureHi() { return CaptureHiAt(false); }
        byte[] CaptureHiNoScout() { return CaptureHiAt(true); }                 // 给没开园区雷达的客户端出图
        /// <summary>
        /// For noScout, the scout layer is shown opposite to ShowScout for a single 3840x2160 shot.
        /// The finally block restores it even if the snapshot throws.
        /// </summary>
        byte[] CaptureHiAt(bool noScout)
        {
            if (renderer == null) return null;
            try
            {
                byte[] b;
                if (noScout)
                {
                    renderer.SetScoutVisibility(!Settings.ShowScout);
                    try { b = renderer.SnapshotJpeg(3840, 2160); }
                    finally { renderer.ResetScoutVisibility(); }
                }
                else b = renderer.SnapshotJpeg(3840, 2160);
                // A result of 1000 bytes or less, or an exception, counts as no frame and returns
                // null, which skips the matching 4K upload.
                return (b != null && b.Length > 1000) ? b : null;
            }
            catch { return null; }
        }

        // 主机主动探测 Scout-Alt 客户端数：每 30 秒查一次。
        void RefreshScoutProbe()
        {
            if (mainCfg == null || string.IsNullOrEmpty(mainCfg.CloudUrl)) return;
            if (DateTime.Now < nextScoutProbe) return;
            // The deadline is set before the worker runs, so a failing fetch is still retried only
            // after 30 seconds, and the last count is kept.
            nextScoutProbe = DateTime.Now.AddSeconds(30);
            ThreadPool.QueueUserWorkItem(delegate(object st)
            {
                try { scoutAltClients = DesktopCloud.FetchScoutAlt(mainCfg); } catch { }
            });
        }

        // 每 45 秒拉一次已读过的气泡 id 集合（DesktopCloud.FetchRepliedNotes），失败保留上一份。
        void RefreshRepliedNotes()
        {
            if (mainCfg == null || string.IsNullOrEmpty(mainCfg.CloudUrl)) return;
            if (DateTime.Now < nextReplyPull) return;
            nextReplyPull = DateTime.Now.AddSeconds(45);
            ThreadPool.QueueUserWorkItem(delegate(object st)
            {
                try
                {
                    System.Collections.Generic.HashSet<string> fetched = DesktopCloud.FetchRepliedNotes(mainCfg);
                    // A null result also keeps the previous set.
                    if (fetched != null) repliedNotes = fetched;
                }
                catch { }
            });
        }

        void Capture()
        {
            if (!running) return;
            if (renderer == null) return;
            try
            {
                // Each panel is refreshed before the snapshot, so the frame shows the current
                // clock, countdown, notes, pins and scout data.
                renderer.Refresh();
                renderer.UpdateClock();
                renderer.UpdateCountdown();
                renderer.UpdateNote();
                renderer.RefreshPins();
                renderer.UpdateScout();
                lastFrame = renderer.SnapshotJpeg(1920, 1080);
                lastFrameNoScout = null;
                // The second 1080p snapshot is taken only while the last probe reported at least
                // one Scout-Alt client.
                if (scoutAltClients > 0)
                {
                    renderer.SetScoutVisibility(!Settings.ShowScout);
                    try { lastFrameNoScout = renderer.SnapshotJpeg(1920, 1080); }
                    finally { renderer.ResetScoutVisibility(); }
                }
                Status = "桌面画面运行中 · 每 3 秒生成";
            }
            catch (Exception ex)
            {
                Status = "桌面画面生成失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Used at start and after a cloud settings change. Unlike CloudTick, it skips a null 1080p
        /// frame, uploads the update package and never sends the config.
        /// </summary>
        public void PublishCloud()
        {
            if (mainCfg == null || string.IsNullOrEmpty(mainCfg.CloudUrl)) return;
            // If another batch holds the flag, it returns without setting CloudStatus.
            if (Interlocked.CompareExchange(ref cloudBusy, 1, 0) != 0) return;
            CloudStatus = "正在上传到星河服务器…";
            CloudError = "";
            // Every frame, including both 4K snapshots, is taken here on the calling thread before
            // queueing; the worker only sends the byte arrays.
            byte[] f = lastFrame;
            byte[] f4 = CaptureHi();
            byte[] fNoScout = lastFrameNoScout;
            byte[] f4NoScout = (scoutAltClients > 0) ? CaptureHiNoScout() : null;
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    try
                    {
                        // A failed 1080p upload aborts the batch and marks it failed, while 4K and
                        // no-scout failures are swallowed one by one.
                        if (f != null) DesktopCloud.PublishFrame(mainCfg, f);
                        if (f4 != null)
                        {
                            try { DesktopCloud.PublishFrame4K(mainCfg, f4); }
                            catch { }
                        }
                        if (fNoScout != null)
                        {
                            try { DesktopCloud.PublishFrameNoScout(mainCfg, fNoScout); }
                            catch { }
                        }
                        if (f4NoScout != null)
                        {
                            try { DesktopCloud.PublishFrame4KNoScout(mainCfg, f4NoScout); }
                            catch { }
                        }
                        // A failed update-package upload only changes UpdateStatus; the frame sync
                        // is still reported as done.
                        try { UpdateStatus = DesktopCloud.PublishUpdate(mainCfg, baseDir); }
                        catch (Exception ue) { UpdateStatus = "客户端升级包上传失败：" + ue.Message; }
                        CloudLast = DateTime.Now;
                        CloudStatus = "星河服务器已同步 · " + CloudLast.ToString("HH:mm:ss");
                        CloudError = "";
                        // The gap is never below 3 seconds: RefreshSeconds 10 gives 10 s, and 0 or
                        // 1 gives 3 s. It is only set when the batch succeeds.
                        nextCloudUpload = DateTime.Now.AddSeconds(Math.Max(3, Settings.RefreshSeconds));
                    }
                    catch (Exception ex)
                    {
                        CloudError = ex.Message;
                        CloudStatus = "星河服务器上传失败";
                    }
                }
                finally { Interlocked.Exchange(ref cloudBusy, 0); }
            });
        }

        /// <summary>
        /// Runs on each timer tick after Capture. The three polls below run every tick, each with
        /// its own throttle, whether or not an upload is due.
        /// </summary>
        void CloudTick()
        {
            if (mainCfg == null || string.IsNullOrEmpty(mainCfg.CloudUrl)) return;
            PullCloudSettings();              // 多客户端统一：每 3 秒向云端拉后台统一设置
            RefreshScoutProbe();              // 主机探一下谁开了园区雷达，没开的客户端截图就去掉雷达
            RefreshRepliedNotes();            // 已读回执：拉一次已确认的气泡 id
            if (DateTime.Now < nextCloudUpload) return;
            if (Interlocked.CompareExchange(ref cloudBusy, 1, 0) != 0) return;
            byte[] f = lastFrame;
            byte[] f4 = CaptureHi();
            byte[] fNoScout = lastFrameNoScout;
            byte[] f4NoScout = (scoutAltClients > 0) ? CaptureHiNoScout() : null;
            // Set before the worker runs, so a failed upload still waits the full interval before
            // the next attempt.
            nextCloudUpload = DateTime.Now.AddSeconds(Math.Max(3, Settings.RefreshSeconds));
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    try
                    {
                        DesktopCloud.PublishFrame(mainCfg, f);
                        if (f4 != null)                              // 高清底图
                        {
                            try { DesktopCloud.PublishFrame4K(mainCfg, f4); }
                            catch { }
                        }
                        if (fNoScout != null)
                        {
                            try { DesktopCloud.PublishFrameNoScout(mainCfg, fNoScout); }
                            catch { }
                        }
                        if (f4NoScout != null)
                        {
                            try { DesktopCloud.PublishFrame4KNoScout(mainCfg, f4NoScout); }
                            catch { }
                        }
                        CloudLast = DateTime.Now;
                        CloudStatus = "星河服务器画面已更新 · " + CloudLast.ToString("HH:mm:ss");
                        CloudError = "";
                        // The config is sent only after the 1080p frame succeeds. Its failure goes
                        // to cloud_cfg_err.log in baseDir and leaves CloudStatus showing success.
                        try { MaybePublishConfig(); }
                        catch (Exception pe)
                        {
                            // 配置上传失败写入本地日志
                            try
                            {
                                System.IO.File.AppendAllText(
                                    System.IO.Path.Combine(baseDir, "cloud_cfg_err.log"),
                                    DateTime.Now.ToString("HH:mm:ss") + " " + pe.Message + "\r\n");
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        CloudError = ex.Message;
                        CloudStatus = "星河服务器上传失败";
                    }
                }
                finally { Interlocked.Exchange(ref cloudBusy, 0); }
            });
        }

        // 配置（倒计时等）变化或每 60 秒上报一次
        void MaybePublishConfig()
        {
            // Joins the settings stamp with the live countdown values held in DisplayWindow's
            // static fields, so an on-screen countdown edit changes the signature even when the
            // stamp does not.
            string sig = (Settings.Stamp ?? "") + "|" + DisplayWindow.LiveCdRect + "|" + DisplayWindow.LiveCdHead +
                "|" + DisplayWindow.LiveCdTitle + "|" + DisplayWindow.LiveCdTarget + "|" + DisplayWindow.LiveCdQuote +
                "|" + DisplayWindow.LiveCdQuoteColor + "|" + DisplayWindow.LiveCdQuoteSize;
            // Skips only when the signature is unchanged and the 60-second deadline has not
            // passed. An unchanged signature 20 seconds after the last send skips; a changed one
            // sends at once. Because nextConfigUpload starts at MinValue, the first call always
            // sends.
            if (sig == lastConfigSig && DateTime.Now < nextConfigUpload) return;
            DesktopCloud.PublishCountdown(mainCfg, Settings);
            // Saved only after PublishCountdown returns, so a throwing send leaves the old
            // signature and deadline, and the next successful frame upload tries again.
            lastConfigSig = sig;
            nextConfigUpload = DateTime.Now.AddSeconds(60);
        }
    }
}
