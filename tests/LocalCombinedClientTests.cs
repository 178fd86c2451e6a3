/*
 * Tests LocalCombinedClient with explicit paths and ports, reaching each server Process through
 * the private jumanClient and knpClient fields. Text must pass through Juman into KNP. KNP
 * sentence IDs continue across calls, and the argument-free CreateInstance must return the live
 * instance. Dispose must stop both servers, and a new instance must start counting afresh.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace BrainChild.Nlp.Tests
{
  /// <summary>
  /// <see cref="Knp.LocalCombinedClient"/>のテストです。
  /// </summary>
  public class LocalCombinedClientTests
  {
    [Fact]
    public void CombinedClientRunsJumanThenKnp()
    {
      var jumanPort = JumanClientTests.FreePort();
      var knpPort = JumanClientTests.FreePort();
      var client = Knp.LocalCombinedClient.CreateInstance(JumanClientTests.JumanPath, KnpClientTests.KnpPath, jumanPort, knpPort);
      var juman = (Process)JumanClientTests.Field(JumanClientTests.Field(client, "jumanClient"), "jumanProcess");
      var knp = (Process)JumanClientTests.Field(JumanClientTests.Field(client, "knpClient"), "knpProcess");
      try
      {
        var lines = client.ParseByString("今日は良い天気です。");
        Assert.Contains(lines, line => line.StartsWith("今日 きょう 今日 名詞"));
        Assert.Equal("EOS", lines.Last());
        // The first call used S-ID 1, so these two sentences must get 2 and 3 on the same KNP
        // connection.
        var both = client.ParseByString(new List<string> { "今日は良い天気です。", "猫が好きだ。" });
        Assert.Equal(new[] { "# S-ID:2", "# S-ID:3" }, both.Where(line => line.StartsWith("#")));
        Assert.Equal(2, both.Count(line => line == "EOS"));
        Assert.Same(client, Knp.LocalCombinedClient.CreateInstance());
      }
      finally
      {
        client.Dispose();
      }
      // Both processes must be gone, since Dispose stops the Juman and KNP servers.
      Assert.True(juman.WaitForExit(5000));
      Assert.True(knp.WaitForExit(5000));
      using(var next = Knp.LocalCombinedClient.CreateInstance(JumanClientTests.JumanPath, KnpClientTests.KnpPath, jumanPort, knpPort))
      {
        Assert.NotSame(client, next);
        // A fresh KNP connection starts numbering at 1 again.
        Assert.Equal("# S-ID:1", next.ParseByString("猫が好きだ。")[0]);
        // Disposing the old instance a second time must not clear the new singleton.
        client.Dispose();
        Assert.Same(next, Knp.LocalCombinedClient.CreateInstance());
      }
    }
  }
}
