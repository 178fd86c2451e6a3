using System;
using BrainChild.Nlp.Knp;

namespace BrainChild.Nlp.Example
{
  /// <summary>
  /// 引数のテキストをJumanとKNPで構文解析して表示する例です。
  /// </summary>
  public static class Program
  {
    /// <summary>
    /// 引数ごとにKNPの行を表示します。
    /// </summary>
    /// <param name="args">構文解析にかけるテキストです。</param>
    public static void Main(string[] args)
    {
      // The servers' paths come from JUMAN_PATH and KNP_PATH in App.config; ports default to 1117 and 1118.
      using(var client = LocalCombinedClient.CreateInstance())
      {
        foreach(var arg in args)
          foreach(var line in client.ParseByString(arg))
            Console.WriteLine(line);
      }
    }
  }
}
