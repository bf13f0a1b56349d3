/*
 * Checks how BoardState splits codes, picks pins by region and brand filter, and ranks cities. The
 * expected names and counts come from the data Load reads from the test output folder.
 */
using System;
using LanleZa;
using Xunit;

public class BoardStateTests
{
    /// <summary>
    /// Gives pin names in CurPins order, so the assertions also check ordering.
    /// </summary>
    static string[] Names(BoardState b) { return b.CurPins().ConvertAll(p => p.Name).ToArray(); }

    [Fact]
    public void SplitCodesSeparatorsAndEmpties()
    {
        // ASCII and full-width commas and semicolons all separate codes. Spaces are trimmed and
        // empty pieces are dropped.
        Assert.Equal(new[] { "31", "32", "33", "44", "11" }, BoardState.SplitCodes("31,32，33; 44 ；11,,"));
        Assert.Empty(BoardState.SplitCodes(""));
        Assert.Empty(BoardState.SplitCodes(null));
    }

    [Fact]
    public void RegionsSelectPinsWithTheBrandFilter()
    {
        BoardState b = new BoardState();
        b.Load(AppContext.BaseDirectory);
        b.Cur = b.BuildRegionProvs("自选", BoardState.SplitCodes("44"), "");
        Assert.Equal(new[] { "广州天河店", "深圳南山店" }, Names(b));

        b.Cur = b.Regions.Find(r => r.Name == "华东");
        b.BrandFilter = "其他";
        Assert.Equal(new[] { "上海静安店", "杭州滨江店" }, Names(b));

        b.BrandFilter = "东西";
        // BrandFilter is still 东西 when the 上海 region is built. Only two 上海 stores are expected
        // here, while the ranking test counts three for 上海 in 华东.
        b.Cur = b.BuildRegion("中国", "31", "上海", "", "");
        Assert.Equal("上海", b.Cur.Name);
        Assert.Equal(new[] { "上海浦东店", "上海徐汇店" }, Names(b));
    }

    [Fact]
    public void RankingCountsPerCityLargestFirst()
    {
        BoardState b = new BoardState();
        b.Load(AppContext.BaseDirectory);
        b.Cur = b.Regions.Find(r => r.Name == "华东");
        // Gives city/count pairs, largest first: 华东 yields four cities, led by 上海 with 3 and 杭州
        // with 2.
        var rank = b.Ranking();
        Assert.Equal("上海", rank[0].Key);
        Assert.Equal(3, rank[0].Value);
        Assert.Equal("杭州", rank[1].Key);
        Assert.Equal(2, rank[1].Value);
        Assert.Equal(4, rank.Count);
    }
}
