/*
 * Starts the board: reads config.json and board.json from the program folder, applies the
 * configured brand and region, shows the main window maximized, and runs desktop sync from first
 * render until the application exits.
 */
using System;
using System.Windows;

namespace LanleZa
{
    // 程序入口：读程序目录下的配置和大屏数据，全屏显示主大屏，窗口起来后开启桌面同步。
    class App : Application
    {
        [STAThread]
        static void Main()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            Cfg cfg = Cfg.Load(folder);
            BoardState state = new BoardState();
            state.Load(folder);
            state.BrandFilter = cfg.Brand ?? "";
            state.Cur = state.BuildRegion(cfg.GeoCountry, cfg.GeoProv, cfg.GeoCity, cfg.GeoDistrict, "");
            App app = new App();
            DisplayWindow main = new DisplayWindow(state, cfg, 0, false);
            DesktopSyncService sync = new DesktopSyncService(state, cfg, folder);
            // Start waits for ContentRendered so the main window is already on screen, and Stop
            // runs on application Exit.
            main.ContentRendered += delegate { sync.Start(); };
            app.Exit += delegate { sync.Stop(); };
            app.Run(main);
        }
    }
}
