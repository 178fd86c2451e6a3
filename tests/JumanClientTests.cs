/*
 * Tests Juman.Client against the juman.exe copied beside the test assembly. FreePort, Field and
 * ClosingServer are helpers that KnpClientTests and LocalCombinedClientTests also use. FreePort
 * picks a loopback port and Field reads private instance fields, which lets tests reach the server
 * Process. ClosingServer answers only the greeting and RUN before going silent. The tests check
 * that a local server is reused until disposed, that a remote client gets every text's morphemes,
 * that an early close throws, that a PATH search which fails leaves nothing cached, and that
 * Dispose ends the server process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The clients keep static singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrainChild.Nlp.Tests
{
  /// <summary>
  /// <see cref="Juman.Client"/>のテストです。
  /// </summary>
  public class JumanClientTests
  {
    /// <summary>
    /// テストの隣にある代役juman.exeのパスです。
    /// </summary>
    public static readonly string JumanPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "juman.exe");

    /// <summary>
    /// 空いているポート番号を返します。
    /// </summary>
    public static uint FreePort()
    {
      // Port 0 makes the OS assign a free port, which is read back and released so the caller can
      // bind it.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return (uint)port;
    }

    /// <summary>
    /// 非公開フィールドの値を返します。
    /// </summary>
    public static object Field(object owner, string name)
    {
      // GetField returns null when no such non-public instance field exists, so a wrong name ends
      // in a NullReferenceException.
      return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    /// <summary>
    /// 挨拶とRUNに200で答えたあと、結果を送らずに送信側を閉じるサーバを立て、そのポート番号を返します。
    /// </summary>
    public static uint ClosingServer()
    {
      // The port is read from LocalEndpoint after Start, so the caller gets it before the thread
      // has accepted anything.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      new Thread(() =>
      {
        using(var connection = listener.AcceptTcpClient())
        {
          var reader = new StreamReader(connection.GetStream());
          var writer = new StreamWriter(connection.GetStream()) { AutoFlush = true };
          writer.WriteLine("200 Running");
          // Consumes the client's RUN command without checking it.
          reader.ReadLine();
          writer.WriteLine("200 OK");
          // Closing only the send side gives the client end-of-stream right after "200 OK", with
          // no result lines and no closing vertical-tab line.
          connection.Client.Shutdown(SocketShutdown.Send);
          // Drains whatever the client still sends until it closes, so the connection isn't torn
          // down from this side first.
          reader.ReadToEnd();
        }
        listener.Stop();
      }) { IsBackground = true }.Start();
      return (uint)((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public void LocalServerAnalysesJapaneseText()
    {
      using(var client = Juman.Client.CreateLocalServer(FreePort(), JumanPath))
      {
        var lines = client.ParseByString("今日は良い天気です。");
        Assert.StartsWith("今日 きょう 今日 名詞", lines[0]);
        Assert.Equal("EOS", lines.Last());
        // A second call with a different port still yields the same object while the first is
        // undisposed, so the port argument doesn't replace an existing instance.
        Assert.Same(client, Juman.Client.CreateLocalServer(FreePort(), JumanPath));
      }
    }

    [Fact]
    public void RemoteClientAnalysesEveryText()
    {
      var port = FreePort();
      using(var local = Juman.Client.CreateLocalServer(port, JumanPath))
      using(var remote = Juman.Client.ConnectRemoteServer("localhost", port))
      {
        var lines = remote.ParseByString("猫が好きだ。", "今日は良い天気です。");
        Assert.Equal(new[] { "猫", "が", "好きだ", "。", "EOS", "今日", "は", "良い", "天気", "です", "。", "EOS" },
                     lines.Select(line => line.Split(' ')[0]));
        remote.Dispose();
        // Disposing the remote client must leave the local singleton in place.
        Assert.Same(local, Juman.Client.CreateLocalServer(port, JumanPath));
      }
    }

    [Fact]
    public void ParseByStringThrowsWhenServerClosesEarly()
    {
      // Wait(5000) only throws if ParseByString fails; a hang would make Wait return false and the
      // assertion fail, so the client must notice end-of-stream.
      using(var client = Juman.Client.ConnectRemoteServer("localhost", ClosingServer()))
        Assert.ThrowsAny<Exception>(() => Task.Run(() => client.ParseByString("猫")).Wait(5000));
    }

    [Fact]
    public void PathSearchStartsServerAfterFailedSearch()
    {
      var oldPath = Environment.GetEnvironmentVariable("PATH");
      try
      {
        Environment.SetEnvironmentVariable("PATH", "/nowhere");
        // With PATH holding only a directory without juman.exe, creating a server without a path
        // must fail.
        Assert.ThrowsAny<Exception>(() => Juman.Client.CreateLocalServer(FreePort()));
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(JumanPath) + ";" + oldPath);
        // Succeeding here shows the failed search cached no client.
        using(var client = Juman.Client.CreateLocalServer(FreePort()))
          Assert.Equal(new[] { "猫 ねこ 猫 名詞 0 普通名詞 0 * 0 * 0 \"代表表記:猫/ねこ 漢字読み:訓 カテゴリ:動物\"", "EOS" }, client.ParseByString("猫"));
      }
      finally
      {
        Environment.SetEnvironmentVariable("PATH", oldPath);
      }
    }

    [Fact]
    public void DisposeKillsServerAndNextStartIsFresh()
    {
      var port = FreePort();
      var client = Juman.Client.CreateLocalServer(port, JumanPath);
      var process = (Process)Field(client, "jumanProcess");
      client.Dispose();
      // Dispose must end the server process within five seconds.
      Assert.True(process.WaitForExit(5000));
      // Reusing the same port after Dispose must give a new instance, so the singleton is cleared
      // and the port freed.
      using(var next = Juman.Client.CreateLocalServer(port, JumanPath))
      {
        Assert.NotSame(client, next);
        Assert.Equal("EOS", next.ParseByString("猫").Last());
      }
    }
  }
}
