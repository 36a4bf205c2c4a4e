/*
 * Tests Program's private version comparison and JSON string lookup through reflection.
 */
using Xunit;

public class UpdateTests
{
    static int CompareVer(string a, string b) { return (int)Kit.Call(typeof(Program), null, "CompareVer", a, b); }

    [Fact]
    public void CompareVerComparesEachNumber()
    {
        // 10 beats 8 as a number, although "10" sorts before "8" as text.
        Assert.Equal(1, CompareVer("0.13.10", "0.13.8"));
        Assert.Equal(-1, CompareVer("0.13", "0.13.1"));
        // A leading "v" is ignored, and "1.2.0" equals "1.2".
        Assert.Equal(0, CompareVer("v1.2.0", "1.2"));
    }

    [Fact]
    public void PickJsonReadsStringValues()
    {
        string json = "{\"latest\": \"0.14.0\", \"url\":\"/download/x.exe\", \"size\": 5}";
        Assert.Equal("0.14.0", Kit.Call(typeof(Program), null, "PickJson", json, "latest"));
        Assert.Equal("/download/x.exe", Kit.Call(typeof(Program), null, "PickJson", json, "url"));
        // The unquoted number gives an empty string, and so does null input.
        Assert.Equal("", Kit.Call(typeof(Program), null, "PickJson", json, "size"));
        Assert.Equal("", Kit.Call(typeof(Program), null, "PickJson", null, "latest"));
    }
}
