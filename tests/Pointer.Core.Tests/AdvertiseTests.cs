using System.Diagnostics;

namespace Pointer.Core.Tests;

/// <summary>Job 9: advertise on the network (dns-sd from stubs/, Avahi on loopback).</summary>
public class AdvertiseTests
{
    static string Browse()
    {
        var info = new ProcessStartInfo("avahi-browse", "-rpt " + PointerProtocol.ServiceType) { RedirectStandardOutput = true };
        using var browse = Process.Start(info)!;
        var output = browse.StandardOutput.ReadToEnd();
        browse.WaitForExit();
        return output;
    }

    static string? WaitFor(Func<string, bool> done)
    {
        var deadline = DateTime.UtcNow + Phone.Timeout;
        while (DateTime.UtcNow < deadline)
        {
            var output = Browse();
            if (done(output)) return output;
            Thread.Sleep(200);
        }
        return null;
    }

    [Fact]
    public void ServiceIsListedWithItsPortAndTxtUntilDisposed()
    {
        var name = $"pointer-test-{Environment.ProcessId}";
        var advertiser = new DnsSdToolAdvertiser();

        advertiser.Start(name, 48123, Advertising.Txt(Host.MacId));

        var listed = WaitFor(output => output.Split('\n').Any(line => line.StartsWith("=") && line.Contains($";{name};")));
        Assert.NotNull(listed);
        var line = listed.Split('\n').First(l => l.StartsWith("=") && l.Contains($";{name};"));
        Assert.Contains(";48123;", line);
        Assert.Contains($"\"id={Host.MacId}\"", line);
        Assert.Contains("\"v=1\"", line);
        Assert.Contains("\"os=windows\"", line);

        advertiser.Dispose();

        Assert.NotNull(WaitFor(output => !output.Contains($";{name};")));
    }
}
