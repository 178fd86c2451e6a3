/*
 * Tests Knp.Client against knp.exe beside the test assembly. That server groups Juman lines into
 * bunsetsu that start at a content word and depend on the next one. cat and dog are ready-made
 * Juman lines, so these tests need no Juman. The tests check the dependency output, that sentence
 * IDs keep counting on one connection, that an early close throws, how SearchKnpPath reads PATH,
 * and that Dispose ends the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BrainChild.Nlp.Tests
{
  /// <summary>
  /// <see cref="Knp.Client"/>のテストです。
  /// </summary>
  public class KnpClientTests
  {
    /// <summary>
    /// テストの隣にある代役knp.exeのパスです。
    /// </summary>
    public static readonly string KnpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "knp.exe");

    /// <summary>
    /// Field 3 is the part of speech: 猫 opens bunsetsu 0, が (助詞) joins it, 鳴く opens bunsetsu 1.
    /// </summary>
    static readonly string[] cat = { "猫 ねこ 猫 名詞 0 普通名詞 0 * 0 * 0 NIL", "が が が 助詞 0 格助詞 0 * 0 * 0 NIL", "鳴く なく 鳴く 動詞 0 * 0 子音動詞カ行 0 基本形 0 NIL", "EOS" };
    static readonly string[] dog = { "犬 いぬ 犬 名詞 0 普通名詞 0 * 0 * 0 NIL", "EOS" };

    [Fact]
    public void LocalServerParsesJumanLines()
    {
      using(var client = Knp.Client.CreateLocalServer(JumanClientTests.FreePort(), KnpPath))
      {
        // Bunsetsu 0 depends on 1 (1D), and the last one has no head (-1D).
        Assert.Equal(new[] { "# S-ID:1", "* 1D", "+ 1D", cat[0], cat[1], "* -1D", "+ -1D", cat[2], "EOS" }, client.ParseByString(cat));
        Assert.Same(client, Knp.Client.CreateLocalServer(JumanClientTests.FreePort(), KnpPath));
      }
    }

    [Fact]
    public void RemoteClientReadsEveryParseAndNoLeftover()
    {
      var port = JumanClientTests.FreePort();
      using(var local = Knp.Client.CreateLocalServer(port, KnpPath))
      using(var remote = Knp.Client.ConnectRemoteServer("localhost", port))
      {
        // The two EOS lines split the input into two sentences, numbered 1 and 2.
        var both = remote.ParseByString(cat.Concat(dog));
        Assert.Equal(new[] { "# S-ID:1", "# S-ID:2" }, both.Where(line => line.StartsWith("#")));
        Assert.Equal(2, both.Count(line => line == "EOS"));
        Assert.Equal(dog[0], both[both.Length - 2]);
        // The server counts sentences per connection, so a second call on the same remote client
        // continues at 3.
        Assert.Equal(new[] { "# S-ID:3", "* -1D", "+ -1D", dog[0], "EOS" }, remote.ParseByString(dog));
        remote.Dispose();
        Assert.Same(local, Knp.Client.CreateLocalServer(port, KnpPath));
      }
    }

    [Fact]
    public void ParseByStringThrowsWhenServerClosesEarly()
    {
      using(var client = Knp.Client.ConnectRemoteServer("localhost", JumanClientTests.ClosingServer()))
        Assert.ThrowsAny<Exception>(() => Task.Run(() => client.ParseByString(dog)).Wait(5000));
    }

    [Fact]
    public void SearchKnpPathFollowsPath()
    {
      var oldPath = Environment.GetEnvironmentVariable("PATH");
      try
      {
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(KnpPath) + ";" + oldPath);
        Assert.Equal(KnpPath, Knp.Client.SearchKnpPath());
        Environment.SetEnvironmentVariable("PATH", "/nowhere;" + oldPath);
        // A PATH entry without knp.exe yields string.Empty rather than an exception.
        Assert.Equal(string.Empty, Knp.Client.SearchKnpPath());
      }
      finally
      {
        Environment.SetEnvironmentVariable("PATH", oldPath);
      }
    }

    [Fact]
    public void DisposeKillsServer()
    {
      var client = Knp.Client.CreateLocalServer(JumanClientTests.FreePort(), KnpPath);
      var process = (Process)JumanClientTests.Field(client, "knpProcess");
      client.Dispose();
      Assert.True(process.WaitForExit(5000));
    }
  }
}
