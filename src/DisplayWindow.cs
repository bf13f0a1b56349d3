/*
 * Builds a fixed 1920x1080 dashboard entirely in code: a banner with logo, accent bar and clock, a
 * pin map, and a side column of countdown, ranking, monitor, radar and note panels. On screen, the
 * board sits in a Viewbox inside a maximized window, and a one-second timer keeps it current.
 * Offscreen, the board is the unscaled content of a window placed left of every screen, and
 * SnapshotJpeg renders it to JPEG. Refresh reapplies Cfg to layout and lists, and each Update
 * method redraws one panel. Only the offscreen instance publishes the visible countdown through
 * the static LiveCd fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace LanleZa
{
    // 大屏窗口：纯代码搭建的 1920x1080 看板。offscreen = true 时放在屏幕外，只用来截图。
    class DisplayWindow : Window
    {
        // 倒计时面板正在显示的那一条，桌面同步据此上报；只由屏幕外的渲染窗口写
        public static string LiveCdRect = "", LiveCdHead = "", LiveCdTitle = "", LiveCdTarget = "", LiveCdQuote = "", LiveCdQuoteColor = "";
        /// <summary>
        /// Stays 0 when no countdown is shown; otherwise it holds the shown item's quote size,
        /// where 0 means the panel used its default.
        /// </summary>
        public static int LiveCdQuoteSize;

        const double BoardW = 1920, BoardH = 1080;
        static readonly Brush Dim = new SolidColorBrush(Color.FromRgb(140, 160, 180));
        static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(255, 179, 0));

        readonly BoardState state;
        readonly Cfg cfg;
        readonly bool offscreen;
        readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        readonly Grid board = new Grid();
        readonly Border banner = new Border();
        readonly StackPanel bannerRow = new StackPanel();
        readonly TextBlock clock = new TextBlock();
        readonly Border mapPanel = new Border();
        readonly TextBlock mapTitle = new TextBlock();
        readonly Canvas pinLayer = new Canvas();
        readonly Border rankingPanel, douyinPanel, scoutPanel, countdownPanel, notePanel;
        readonly StackPanel rankingList, douyinList, scoutList, countdownBox, noteList;
        /// <summary>
        /// Path of the background now applied. It starts null, so the first Refresh always sets a
        /// background, even when none is configured.
        /// </summary>
        string shownBg;
        /// <summary>
        /// MinValue makes the first UpdateScout call fetch at once.
        /// </summary>
        DateTime nextScout = DateTime.MinValue;
        /// <summary>
        /// Counts timer ticks so that every fifth one runs the heavier Refresh, note and pin
        /// redraw.
        /// </summary>
        int ticks;

        public DisplayWindow(BoardState state, Cfg cfg, int screen, bool offscreen)
        {
            this.state = state;
            this.cfg = cfg;
            this.offscreen = offscreen;
            Title = "大屏";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.Black;
            FontFamily = new FontFamily("Microsoft YaHei");
            WindowStartupLocation = WindowStartupLocation.Manual;
            board.Width = BoardW;
            board.Height = BoardH;

            // 横幅：logo + 强调条 + 文字，右侧时钟
            DockPanel bannerInner = new DockPanel();
            clock.VerticalAlignment = VerticalAlignment.Center;
            // The clock is added before bannerRow because a DockPanel gives its last child,
            // bannerRow, all the remaining width.
            DockPanel.SetDock(clock, Dock.Right);
            bannerInner.Children.Add(clock);
            bannerRow.Orientation = Orientation.Horizontal;
            bannerRow.VerticalAlignment = VerticalAlignment.Center;
            bannerInner.Children.Add(bannerRow);
            banner.Padding = new Thickness(32, 14, 32, 14);
            banner.Child = bannerInner;

            // 地图：经纬网 + 点位
            Grid map = new Grid();
            map.Children.Add(new LatLonGrid());
            map.Children.Add(pinLayer);
            // Labels near the edge are clipped to the map instead of spilling over neighbouring
            // panels.
            pinLayer.ClipToBounds = true;
            // ActualWidth and ActualHeight are zero before layout, so the pins are drawn again
            // once the canvas gets its real size.
            pinLayer.SizeChanged += delegate { RefreshPins(); };
            mapTitle.FontSize = 28;
            mapTitle.Foreground = Accent;
            DockPanel mapDock = new DockPanel();
            DockPanel.SetDock(mapTitle, Dock.Top);
            mapDock.Children.Add(mapTitle);
            mapDock.Children.Add(map);
            StylePanel(mapPanel);
            mapPanel.Child = mapDock;

            StackPanel side = new StackPanel();
            side.Children.Add(countdownPanel = MakePanel("倒计时", out countdownBox));
            side.Children.Add(rankingPanel = MakePanel("城市排行", out rankingList));
            side.Children.Add(douyinPanel = MakePanel("抖音监控", out douyinList));
            side.Children.Add(scoutPanel = MakePanel("园区雷达", out scoutList));
            side.Children.Add(notePanel = MakePanel("留言", out noteList));

            Grid body = new Grid();
            // Star widths of 2 and 1 give the map two thirds of the width and the side column one
            // third.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(side, 1);
            body.Children.Add(mapPanel);
            body.Children.Add(side);
            DockPanel dock = new DockPanel();
            // The banner is added before the body, so the Dock side set in Refresh applies to it
            // and the body fills the rest.
            dock.Children.Add(banner);
            dock.Children.Add(body);
            board.Children.Add(dock);

            if (offscreen)
            {
                // 固定 1920x1080，放在所有屏幕左边，不进任务栏、不抢焦点
                Width = BoardW;
                Height = BoardH;
                // The right edge ends 100 pixels left of the leftmost monitor, so the window
                // renders but never appears on any screen.
                Left = SystemParameters.VirtualScreenLeft - BoardW - 100;
                Top = 0;
                ShowInTaskbar = false;
                ShowActivated = false;
                // The board goes in unscaled, so snapshots are taken from the 1920x1080 layout
                // itself.
                Content = board;
            }
            else
            {
                // 主屏全屏，看板按比例缩放
                Left = 0;
                Top = 0;
                WindowState = WindowState.Maximized;
                // The Viewbox scales the fixed board to the screen while keeping its 16:9
                // proportions.
                Content = new Viewbox { Child = board };
                DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                t.Tick += delegate
                {
                    UpdateClock();
                    UpdateCountdown();
                    UpdateScout();
                    // UpdateScout runs every tick but limits itself to one fetch per 30 seconds.
                    // Refresh, the notes and the pins are redrawn every fifth tick, about every 5
                    // seconds.
                    if (++ticks % 5 == 0) { Refresh(); UpdateNote(); RefreshPins(); }
                };
                t.Start();
                // Stopping the timer on close keeps its handler from updating a window that is
                // gone.
                Closed += delegate { t.Stop(); };
            }
            // Fills every panel once so the first frame already has content. The offscreen
            // instance has no timer, so its panels change only when these public methods are
            // called again.
            Refresh();
            UpdateClock();
            UpdateCountdown();
            UpdateNote();
            UpdateScout();
        }

        static Visibility Show(bool on) { return on ? Visibility.Visible : Visibility.Collapsed; }

        static Brush ToBrush(string s, Brush fallback)
        {
            // Accepts anything BrushConverter can parse, such as #RRGGBB or a colour name; any
            // string it rejects falls back.
            try { return (Brush)new BrushConverter().ConvertFromString(s); }
            catch { return fallback; }
        }

        static TextBlock Text(string s, double size, Brush fg)
        {
            return new TextBlock { Text = s ?? "", FontSize = size, Foreground = fg };
        }

        // 一行：左边文字，右边数值
        static DockPanel Row(string left, string right, Brush fg)
        {
            // The right-hand text is docked first, and the left text fills what remains and is cut
            // with an ellipsis, so a long name never pushes the value off the row.
            DockPanel d = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            TextBlock r = Text(right, 24, fg);
            r.Margin = new Thickness(12, 0, 0, 0);
            DockPanel.SetDock(r, Dock.Right);
            d.Children.Add(r);
            TextBlock l = Text(left, 24, fg);
            l.TextTrimming = TextTrimming.CharacterEllipsis;
            d.Children.Add(l);
            return d;
        }

        static void StylePanel(Border b)
        {
            // An alpha of 200 out of 255 leaves the background image faintly visible behind each
            // panel.
            b.Background = new SolidColorBrush(Color.FromArgb(200, 16, 42, 68));
            b.CornerRadius = new CornerRadius(8);
            b.Margin = new Thickness(12);
            b.Padding = new Thickness(18, 12, 18, 12);
        }

        static Border MakePanel(string title, out StackPanel body)
        {
            Border b = new Border();
            StylePanel(b);
            StackPanel p = new StackPanel();
            TextBlock t = Text(title, 28, Accent);
            t.FontWeight = FontWeights.Bold;
            p.Children.Add(t);
            body = new StackPanel();
            p.Children.Add(body);
            b.Child = p;
            return b;
        }

        public void Refresh()
        {
            // 背景图：文件存在才用，换了文件才重新读
            string bg = cfg.BgImage ?? "";
            // Relative paths are resolved against the program folder, and a missing file counts as
            // no background.
            if (bg.Length > 0 && !System.IO.Path.IsPathRooted(bg)) bg = System.IO.Path.Combine(baseDir, bg);
            if (!File.Exists(bg)) bg = "";
            if (bg != shownBg)
            {
                shownBg = bg;
                // The solid colour is set first, so a failed image load still leaves a plain
                // background.
                board.Background = new SolidColorBrush(Color.FromRgb(10, 22, 40));
                try
                {
                    if (bg.Length > 0)
                    {
                        BitmapImage img = new BitmapImage();
                        img.BeginInit();
                        // OnLoad reads the whole file during EndInit, so the file is not kept
                        // open. Freeze makes the image immutable.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.UriSource = new Uri(bg);
                        img.EndInit();
                        img.Freeze();
                        board.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
                    }
                }
                catch { }
            }

            banner.Visibility = Show(cfg.BannerShow);
            // Any value other than "bottom" docks the banner at the top.
            DockPanel.SetDock(banner, cfg.BannerPosition == "bottom" ? Dock.Bottom : Dock.Top);
            banner.Background = ToBrush(cfg.BannerBg, Brushes.Navy);
            Brush fg = ToBrush(cfg.BannerFg, Brushes.White);
            clock.Foreground = fg;
            // The clock uses 0.6 times the banner font size, and the logo and accent bar use 1.2
            // times: at 48 that gives 28.8 and 57.6.
            clock.FontSize = cfg.BannerFontSize * 0.6;
            // The row is rebuilt on every refresh because the logo, font and text may have
            // changed.
            bannerRow.Children.Clear();
            Image logo = BrandLogo.Make(baseDir, cfg.LogoFile, cfg.BannerFontSize * 1.2);
            if (logo != null)
            {
                logo.Margin = new Thickness(0, 0, 20, 0);
                bannerRow.Children.Add(logo);
            }
            bannerRow.Children.Add(new Rectangle { Width = 8, Height = cfg.BannerFontSize * 1.2, Fill = ToBrush(cfg.BannerAccent, Accent), Margin = new Thickness(0, 0, 20, 0) });
            FontFamily font = new FontFamily(string.IsNullOrEmpty(cfg.BannerFont) ? "Microsoft YaHei" : cfg.BannerFont);
            // TextBlock 没有字间距，逐字排开
            foreach (char ch in cfg.BannerText ?? "")
            {
                TextBlock t = Text(ch.ToString(), cfg.BannerFontSize, fg);
                t.FontFamily = font;
                t.FontWeight = FontWeights.Bold;
                t.Margin = new Thickness(0, 0, cfg.BannerSpacing, 0);
                bannerRow.Children.Add(t);
            }

            mapPanel.Visibility = Show(cfg.MapShow);
            rankingPanel.Visibility = Show(cfg.RankingShow);
            douyinPanel.Visibility = Show(cfg.DouyinShow);
            scoutPanel.Visibility = Show(cfg.ScoutShow);
            countdownPanel.Visibility = Show(cfg.CountdownShow);
            notePanel.Visibility = Show(cfg.NoteShow);

            rankingList.Children.Clear();
            List<KeyValuePair<string, int>> rank = state.Ranking();
            // Shows at most eight cities, numbered from 1.
            for (int i = 0; i < rank.Count && i < 8; i++)
                rankingList.Children.Add(Row((i + 1) + ". " + rank[i].Key, rank[i].Value.ToString(), Brushes.White));
            if (rank.Count == 0) rankingList.Children.Add(Text("暂无点位", 24, Dim));
            RedrawScout();
        }

        // 抖音监控与园区雷达两块都取自 ScoutFeed
        void RedrawScout()
        {
            douyinList.Children.Clear();
            // Until ScoutFeed reports Ok, the panel shows the last error or a waiting message.
            if (!ScoutFeed.Ok) douyinList.Children.Add(Text(ScoutFeed.LastError.Length > 0 ? ScoutFeed.LastError : "等待监控数据…", 24, Dim));
            else
            {
                // Paused is checked before Monitoring, so a paused feed shows paused even if it is
                // monitoring.
                douyinList.Children.Add(Row("监控状态", ScoutFeed.Paused ? "已暂停" : (ScoutFeed.Monitoring ? "监控中" : "未运行"), Brushes.White));
                douyinList.Children.Add(Row("账号", ScoutFeed.AccountCount.ToString(), Brushes.White));
                douyinList.Children.Add(Row("直播中", ScoutFeed.LiveCount.ToString(), Brushes.White));
                douyinList.Children.Add(Row("录制中", ScoutFeed.RecordingCount.ToString(), Brushes.White));
                douyinList.Children.Add(Row("最后检测", ScoutFeed.LastCheck, Dim));
            }
            scoutList.Children.Clear();
            List<ScoutAccount> list = ScoutFeed.Accounts;
            // Shows at most ten accounts, with live ones in the accent colour.
            for (int i = 0; i < list.Count && i < 10; i++)
            {
                ScoutAccount a = list[i];
                string right = ScoutFeed.StateText(a.Status) + (a.Recording ? " · 录制 " + ScoutFeed.ElapsedText(a.Elapsed) : "");
                scoutList.Children.Add(Row(a.Name, right, a.Status == "live" ? Accent : Brushes.White));
            }
            if (list.Count == 0) scoutList.Children.Add(Text("暂无账号", 24, Dim));
        }

        public void UpdateClock()
        {
            clock.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        // 显示最近的一条倒计时
        public void UpdateCountdown()
        {
            DateTime now = DateTime.Now;
            // Items from both specs are merged and sorted by date, and only the entry with the
            // earliest date is shown.
            List<FestivalInfo> all = FestivalCountdown.FromSpec(cfg.CountdownItems, now);
            all.AddRange(FestivalCountdown.FromList2(cfg.CountdownItems2, now));
            all.Sort((a, b) => a.Date.CompareTo(b.Date));
            countdownBox.Children.Clear();
            string head = "", title = "", target = "", quote = "", color = "";
            int size = 0;
            if (all.Count == 0) countdownBox.Children.Add(Text("暂无倒计时", 24, Dim));
            else
            {
                FestivalInfo f = all[0];
                // An item's own label and quote take precedence over the shared CountdownLabel and
                // CountdownQuote when they are not empty.
                head = f.Label.Length > 0 ? f.Label : (cfg.CountdownLabel ?? "");
                title = f.Name;
                target = f.Date.ToString(f.HasTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd");
                quote = f.Quote.Length > 0 ? f.Quote : (cfg.CountdownQuote ?? "");
                color = f.QuoteColor;
                size = f.QuoteSize;
                if (head.Length > 0) countdownBox.Children.Add(Text(head, 22, Dim));
                countdownBox.Children.Add(Text(title + "  " + target, 30, Brushes.White));
                string left;
                if (f.HasTime)
                {
                    TimeSpan d = f.Date - now;
                    // Timed targets show whole days plus hh:mm:ss, so 2 days 3:04:05 remaining
                    // prints 2 days and then 03:04:05.
                    left = "还有 " + d.Days + " 天 " + d.ToString(@"hh\:mm\:ss");
                }
                else
                {
                    // Date-only targets count calendar days and ignore the time of day. A
                    // difference of 0 shows the "today" text.
                    int days = (f.Date.Date - now.Date).Days;
                    left = days == 0 ? "就是今天" : "还有 " + days + " 天";
                }
                countdownBox.Children.Add(Text(left, 40, Accent));
                if (quote.Length > 0)
                {
                    TextBlock q = Text(quote, size > 0 ? size : 22, ToBrush(color, Brushes.White));
                    q.TextWrapping = TextWrapping.Wrap;
                    countdownBox.Children.Add(q);
                }
            }
            // Only the offscreen instance writes the LiveCd fields, so the on-screen window never
            // overwrites them.
            if (!offscreen) return;
            string rect = "";
            if (cfg.CountdownShow)
            {
                // UpdateLayout makes the size and position of the just-rebuilt panel current
                // before it is measured.
                board.UpdateLayout();
                Rect r = countdownPanel.TransformToAncestor(board).TransformBounds(new Rect(countdownPanel.RenderSize));
                // The bounds are in board pixels, written as whole-number x,y,width,height. The
                // string stays empty when the countdown panel is hidden.
                rect = string.Format("{0:0},{1:0},{2:0},{3:0}", r.X, r.Y, r.Width, r.Height);
            }
            LiveCdRect = rect;
            LiveCdHead = head;
            LiveCdTitle = title;
            LiveCdTarget = target;
            LiveCdQuote = quote;
            LiveCdQuoteColor = color;
            LiveCdQuoteSize = size;
        }

        // 留言：正文、落款，以及「id|文字」条目，已读的变灰
        public void UpdateNote()
        {
            noteList.Children.Clear();
            if (!string.IsNullOrEmpty(cfg.NoteText))
            {
                TextBlock t = Text(cfg.NoteText, 26, Brushes.White);
                t.TextWrapping = TextWrapping.Wrap;
                noteList.Children.Add(t);
            }
            int shown = 0;
            // Items are separated by semicolons or line breaks, and each one has the form id|text.
            foreach (string raw in (cfg.NoteItems ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // NoteLimit counts only items actually shown, so skipped entries do not use it up.
                // A limit of 0 or less shows no items.
                if (shown >= cfg.NoteLimit) break;
                string seg = raw.Trim();
                int p = seg.IndexOf('|');
                // An item with no bar, or with the bar at position 0 (an empty id), is skipped.
                if (p <= 0) continue;
                // Ids listed in DesktopSyncService.RepliedNotes are shown dimmed with a read mark.
                bool read = DesktopSyncService.RepliedNotes.Contains(seg.Substring(0, p).Trim());
                noteList.Children.Add(Row(seg.Substring(p + 1).Trim(), read ? "✓ 已读" : "", read ? Dim : Brushes.White));
                shown++;
            }
            if (!string.IsNullOrEmpty(cfg.NoteSign))
            {
                TextBlock s = Text("—— " + cfg.NoteSign, 22, Dim);
                s.HorizontalAlignment = HorizontalAlignment.Right;
                noteList.Children.Add(s);
            }
        }

        // 点位按经纬度（墨卡托）放进地图，范围取点位本身，四周留白
        public void RefreshPins()
        {
            pinLayer.Children.Clear();
            List<Pin> pins = state.CurPins();
            // The title is updated even when the pins cannot be drawn yet.
            mapTitle.Text = state.Cur.Name + " · " + pins.Count + " 个点位";
            double w = pinLayer.ActualWidth, h = pinLayer.ActualHeight;
            // Below 20 pixels the canvas is not laid out yet, so drawing waits for SizeChanged or
            // the next timed redraw.
            if (pins.Count == 0 || w < 20 || h < 20) return;
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (Pin p in pins)
            {
                // x is longitude in radians and y is the value LatLonGrid.Merc returns, so both
                // axes can share one scale.
                double x = p.Lon * Math.PI / 180, y = LatLonGrid.Merc(p.Lat);
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
            // Takes the tighter of the two axes so the pins' spread fits in 80% of the canvas.
            // Spans below 0.02 are raised to 0.02, so a single pin or tightly grouped pins never
            // divide by zero. Example: a 1200x800 canvas with spans of 0.1 and 0.05 gives
            // min(9600, 12800) = 9600.
            double scale = Math.Min(w * 0.8 / Math.Max(maxX - minX, 0.02), h * 0.8 / Math.Max(maxY - minY, 0.02));
            foreach (Pin p in pins)
            {
                // The centre of the pins' bounding box lands on the canvas centre. y is subtracted
                // because canvas y grows downward.
                double x = w / 2 + (p.Lon * Math.PI / 180 - (minX + maxX) / 2) * scale;
                double y = h / 2 - (LatLonGrid.Merc(p.Lat) - (minY + maxY) / 2) * scale;
                Ellipse dot = new Ellipse { Width = 16, Height = 16, Fill = Accent, Stroke = Brushes.White, StrokeThickness = 2 };
                // Offsetting by half of the 16-pixel dot centres it on the point, and the label
                // starts 12 pixels to its right.
                Canvas.SetLeft(dot, x - 8);
                Canvas.SetTop(dot, y - 8);
                pinLayer.Children.Add(dot);
                TextBlock name = Text(p.Name, 18, Brushes.White);
                Canvas.SetLeft(name, x + 12);
                Canvas.SetTop(name, y - 12);
                pinLayer.Children.Add(name);
            }
        }

        // 每 30 秒最多取一次监控数据，取完回 UI 线程重画
        public void UpdateScout()
        {
            // The next fetch time is set before the fetch starts, so calls within 30 seconds
            // return at once, even after a failed fetch.
            if (DateTime.Now < nextScout) return;
            nextScout = DateTime.Now.AddSeconds(30);
            // The callback may run off the UI thread, so the redraw is sent through the
            // Dispatcher.
            ScoutFeed.FetchAsync(cfg, baseDir, delegate { Dispatcher.BeginInvoke(new Action(RedrawScout)); });
        }

        /// <summary>
        /// Overrides cfg.ScoutShow until ResetScoutVisibility or the next Refresh sets the
        /// configured value again.
        /// </summary>
        public void SetScoutVisibility(bool visible) { scoutPanel.Visibility = Show(visible); }
        public void ResetScoutVisibility() { SetScoutVisibility(cfg.ScoutShow); }

        // 按看板自身尺寸缩放渲染，3840x2160 得到清晰的 4K 画面
        public byte[] SnapshotJpeg(int w, int h)
        {
            // Updating the layout first makes any pending changes appear in the snapshot.
            board.UpdateLayout();
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // The VisualBrush covers exactly the 1920x1080 board area and paints it into a
                // rectangle of the same size.
                VisualBrush vb = new VisualBrush(board) { Viewbox = new Rect(0, 0, BoardW, BoardH), ViewboxUnits = BrushMappingMode.Absolute };
                dc.DrawRectangle(vb, null, new Rect(0, 0, BoardW, BoardH));
            }
            // The DPI grows with the output size: a width of 3840 gives 192 DPI, so the 1920-unit
            // board fills the bitmap at twice the detail instead of being stretched.
            RenderTargetBitmap bmp = new RenderTargetBitmap(w, h, 96.0 * w / BoardW, 96.0 * h / BoardH, PixelFormats.Pbgra32);
            bmp.Render(dv);
            JpegBitmapEncoder enc = new JpegBitmapEncoder { QualityLevel = 85 };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (MemoryStream ms = new MemoryStream())
            {
                enc.Save(ms);
                return ms.ToArray();
            }
        }
    }
}
