/*
 * Advertises the server on the local network by running the dns-sd command-line tool, and declares
 * an interface for protecting stored secrets. Start passes the name, service type, local domain,
 * port and each TXT entry to dns-sd as separate arguments. The child process holds the
 * registration while it runs, so Dispose ends the advertisement by killing it.
 */
using System.Diagnostics;

namespace Pointer.Core;

public interface ISecretProtector
{
  byte[] Protect(byte[] secret);
  byte[] Unprotect(byte[] stored);
}

public interface IServiceAdvertiser : IDisposable
{
  void Start(string name, int port, IReadOnlyDictionary<string, string> txt);
}

public sealed class DnsSdToolAdvertiser : IServiceAdvertiser
{
  Process? process;
  public void Start(string name, int port, IReadOnlyDictionary<string, string> txt)
  {
    var info = new ProcessStartInfo("dns-sd")
    {
      RedirectStandardOutput = true,
      RedirectStandardError = true,
    };
    foreach (var value in new[] { "-R", name, PointerProtocol.ServiceType, "local", port.ToString() })
      info.ArgumentList.Add(value);
    foreach (var (key, value) in txt) info.ArgumentList.Add($"{key}={value}");
    process = Process.Start(info) ?? throw new InvalidOperationException("dns-sd didn't start");
    // Both redirected streams are read and discarded so their pipes never fill up and stall
    // dns-sd.
    process.OutputDataReceived += (_, _) => { };
    process.ErrorDataReceived += (_, _) => { };
    process.BeginOutputReadLine();
    process.BeginErrorReadLine();
  }
  public void Dispose()
  {
    // HasExited and Kill can throw InvalidOperationException once the process is gone; that is
    // ignored so Dispose still goes on to release the Process object.
    try
    {
      if (process is not null && !process.HasExited) process.Kill();
    }
    catch (InvalidOperationException) { }
    process?.Dispose();
    process = null;
  }
}

public static class Advertising
{
  /// <summary>
  /// For example, a macId of "abc" gives the dns-sd arguments id=abc, v=1 and os=windows.
  /// </summary>
  public static Dictionary<string, string> Txt(string macId) => new()
  {
    [PointerProtocol.TxtMacIdKey] = macId,
    [PointerProtocol.TxtVersionKey] = PointerProtocol.Version.ToString(),
    [PointerProtocol.TxtPlatformKey] = PointerProtocol.WindowsPlatform,
  };
}
