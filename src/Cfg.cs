/*
 * Holds the main settings read from config.json: region, brand, banner style and text, panel
 * switches, countdown and note content, and background image. Load returns the parsed object. If
 * the file is missing, unreadable or holds JSON null, it returns a fresh Cfg with the field
 * defaults.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LanleZa
{
    // 主配置：程序目录下的 config.json，键名就是字段名。
    class Cfg
    {
        public string CloudUrl = "";            // 星河服务器地址，空 = 不上云
        public string Brand = "";               // 只显示这个品牌的点位，空 = 全部
        public string LogoFile = "";            // 程序目录里的 logo 文件名
        public string GeoCountry = "";
        public string GeoProv = "";
        public string GeoCity = "";
        public string GeoDistrict = "";
        public bool BannerShow = true;
        public string BannerText = "";
        public string BannerPosition = "top";   // top / bottom
        public string BannerFont = "Microsoft YaHei";
        public double BannerFontSize = 48;
        public string BannerFg = "#FFFFFF";
        public string BannerBg = "#0B2A4A";
        public string BannerAccent = "#FFB300";
        public double BannerSpacing = 0;        // 字间距
        public bool MapShow = true;
        public bool RankingShow = true;
        public bool DouyinShow = true;
        public bool ScoutShow = true;
        public bool CountdownShow = true;
        public string CountdownItems = "";
        public string CountdownItems2 = "";
        public string CountdownQuote = "";
        public string CountdownLabel = "";
        public bool NoteShow = true;
        public string NoteText = "";
        public string NoteSign = "";
        public string NoteItems = "";
        public int NoteLimit = 5;
        public string BgImage = "";

        // 各个 json 文件共用：键名就是公有字段名
        internal static readonly JsonSerializerOptions JsonFields = new JsonSerializerOptions { IncludeFields = true };

        // 字段全是值类型或字符串，浅拷贝就是一份独立的副本
        public Cfg Clone() { return (Cfg)MemberwiseClone(); }

        // 文件缺失或读不了时用默认值
        public static Cfg Load(string dir)
        {
            Cfg c = null;
            // Keys missing from the file keep their initializer values, because the serializer
            // starts from the parameterless constructor.
            try { c = JsonSerializer.Deserialize<Cfg>(File.ReadAllText(Path.Combine(dir, "config.json")), JsonFields); }
            catch { }
            return c ?? new Cfg();
        }
    }
}
