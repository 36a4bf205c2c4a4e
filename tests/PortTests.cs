/*
 * Tests MainForm's private static port helpers through reflection: reading the configured port,
 * rewriting it, and searching upward from a busy port.
 */
using System.IO;
using System.Net.Sockets;
using Xunit;

public class PortTests
{
    static int ReadPort(string root) { return (int)Kit.Call(typeof(MainForm), null, "ReadPort", root); }

    [Fact]
    public void ReadPortFallsBackTo18800()
    {
        string root = Kit.TempDir();
        Assert.Equal(18800, ReadPort(root));
        // Port 80 is rejected and gives 18800, the same result as no config at all.
        Kit.ConfigIn(root, "{ \"port\": 80 }");
        Assert.Equal(18800, ReadPort(root));
        Kit.ConfigIn(root, "{ \"port\": 19001 }");
        Assert.Equal(19001, ReadPort(root));
    }

    [Fact]
    public void WritePortRewritesEveryPort()
    {
        string root = Kit.TempDir();
        // The nested "port" and the irregular spacing check that every port entry is rewritten in
        // the form "port": N.
        string cfg = Kit.ConfigIn(root, "{ \"port\":18800, \"web\": { \"port\" : 18801 } }");
        Kit.Call(typeof(MainForm), null, "WritePort", root, 19002);
        Assert.Equal("{ \"port\": 19002, \"web\": { \"port\": 19002 } }", File.ReadAllText(cfg));
    }

    [Fact]
    public void FindFreePortPassesABusyPort()
    {
        int p;
        TcpListener busy = Kit.Busy(out p);
        try
        {
            int free = (int)Kit.Call(typeof(MainForm), null, "FindFreePort", p);
            Assert.True(free > p);
        }
        finally { busy.Stop(); }
    }
}
