using System.Collections.Generic;
using SyroNor;
using Xunit;

public class RuleTests
{
    [Fact]
    public void OpeningHoursMayCrossMidnightAndNoHoursIsAlwaysOpen()
    {
        var bar = new Core.Building { OpenFrom = 1200, OpenTo = 200 };
        Assert.True(bar.IsOpenAt(1200));
        Assert.True(bar.IsOpenAt(130));
        Assert.False(bar.IsOpenAt(200));
        Assert.False(bar.IsOpenAt(1159));
        Assert.Equal("Closed (open 12:00 - 02:00)", bar.ClosedText);
        var day = new Core.Building { OpenFrom = 900, OpenTo = 1700 };
        Assert.True(day.IsOpenAt(1000));
        Assert.False(day.IsOpenAt(1800));
        Assert.True(new Core.Building().IsOpenAt(300));
    }

    [Fact]
    public void TheGlbJsonReaderReadsNestingAndDefaultsMissingOffsets()
    {
        var root = (Dictionary<string, object>)Core.MiniJson.Parse("{\"a\":[1,{\"b\":\"x\\\"y\"}],\"byteOffset\":24,\"t\":true,\"n\":null}   ");
        var a = (List<object>)root["a"];
        Assert.Equal(1, Core.MiniJson.Int(a[0]));
        Assert.Equal("x\"y", ((Dictionary<string, object>)a[1])["b"]);
        Assert.Equal(24, Core.MiniJson.Int(root, "byteOffset"));
        Assert.Equal(0, Core.MiniJson.Int(root, "byteStride"));
        Assert.Equal(true, root["t"]);
        Assert.Null(root["n"]);
        Assert.ThrowsAny<System.Exception>(() => Core.MiniJson.Parse("[1,2,]"));
    }
}
