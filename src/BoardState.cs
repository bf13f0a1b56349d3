/*
 * Holds the board's data: regions and pins from board.json, plus the selected region and the brand
 * filter. Region.Contains tests one pin against a region's non-empty conditions. CurPins applies
 * Cur and BrandFilter together, and Ranking counts those pins by city. BuildRegion and
 * BuildRegionProvs create Region values that callers assign to Cur.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace LanleZa
{
    /// <summary>地图上的一个点位。</summary>
    class Pin
    {
        public string Name = "";
        public string Brand = "";
        public string Country = "";
        public string Prov = "";        // 省份代码
        public string City = "";
        public string District = "";
        public double Lat;
        public double Lon;
    }

    /// <summary>一个区域：每个非空条件都要满足，全空 = 全部点位。</summary>
    class Region
    {
        public string Name = "";
        public string[] Provs = new string[0];
        public string Country = "";
        public string City = "";
        public string District = "";

        public bool Contains(Pin p)
        {
            // An empty Provs array accepts any province; otherwise the pin's code must exactly
            // equal one of the entries.
            if (Provs.Length > 0 && Array.IndexOf(Provs, p.Prov) < 0) return false;
            if (Country.Length > 0 && p.Country != Country) return false;
            if (City.Length > 0 && p.City != City) return false;
            if (District.Length > 0 && p.District != District) return false;
            return true;
        }
    }

    /// <summary>大屏数据：程序目录下的 board.json（区域 + 点位），以及当前选中的区域。</summary>
    class BoardState
    {
        public List<Region> Regions = new List<Region>();
        public List<Pin> Pins = new List<Pin>();
        public Region Cur = new Region();
        public string BrandFilter = "";     // 空 = 全部品牌

        // 文件缺失或读不了时是空大屏
        public void Load(string dir)
        {
            try
            {
                // The file is deserialized into a BoardState, so its JSON keys are the Regions and
                // Pins field names. Only those two are copied over, so Cur and BrandFilter keep
                // their current values.
                BoardState b = JsonSerializer.Deserialize<BoardState>(File.ReadAllText(Path.Combine(dir, "board.json")), Cfg.JsonFields);
                Regions = b.Regions;
                Pins = b.Pins;
            }
            catch { }
        }

        public static string[] SplitCodes(string s)
        {
            if (string.IsNullOrEmpty(s)) return new string[0];
            // Splits on ASCII and full-width commas, semicolons and spaces and drops empty pieces,
            // so "11, 12；13" gives three codes.
            return s.Split(new[] { ',', '，', ';', '；', ' ', '　' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // 自选省份组成的区域；city 不空时只取这个城市
        public Region BuildRegionProvs(string name, string[] codes, string city)
        {
            Region r = new Region();
            r.Name = name ?? "";
            r.Provs = codes;
            r.City = city ?? "";
            return r;
        }

        // 按地理字段圈出的区域；名字为空时取最细的那一级
        public Region BuildRegion(string country, string prov, string city, string district, string name)
        {
            Region r = new Region();
            r.Country = country ?? "";
            // A province code becomes a one-element list. An empty code leaves Provs empty, so
            // Contains skips the province test.
            r.Provs = string.IsNullOrEmpty(prov) ? new string[0] : new[] { prov };
            r.City = city ?? "";
            r.District = district ?? "";
            r.Name = name ?? "";
            if (r.Name.Length == 0)
            {
                // Checked from finest level to coarsest: with city and country set but no
                // district, the name becomes the city.
                string[] levels = { r.District, r.City, prov ?? "", r.Country };
                foreach (string l in levels) if (l.Length > 0) { r.Name = l; break; }
            }
            return r;
        }

        // 当前区域里、符合品牌筛选的点位
        public List<Pin> CurPins()
        {
            List<Pin> list = new List<Pin>();
            foreach (Pin p in Pins)
                if (Cur.Contains(p) && (string.IsNullOrEmpty(BrandFilter) || p.Brand == BrandFilter)) list.Add(p);
            return list;
        }

        // 排行：按城市计数，多的在前，同数按城市名
        public List<KeyValuePair<string, int>> Ranking()
        {
            Dictionary<string, int> count = new Dictionary<string, int>();
            foreach (Pin p in CurPins())
            {
                int n;
                // For a city not seen yet, TryGetValue leaves n at 0, so its first pin stores 1.
                count.TryGetValue(p.City, out n);
                count[p.City] = n + 1;
            }
            List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>(count);
            // Higher counts come first and ties sort by ordinal city name: A=2, B=2, C=3 sorts to
            // C, A, B.
            list.Sort((a, b) => a.Value != b.Value ? b.Value.CompareTo(a.Value) : string.CompareOrdinal(a.Key, b.Key));
            return list;
        }
    }
}
