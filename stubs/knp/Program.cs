// Stand-in for the Windows knp.exe server, which no registry serves: a plain stand-in that speaks
// the server protocol that Knp.Client uses (Shift_JIS on the socket). It does not rebuild KNP's
// analysis: each bunsetsu starts at a content word and depends on the next one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrainChild.Nlp.Stubs.Knp
{
  /// <summary>
  /// KNPサーバの代役です。
  /// </summary>
  public static class Program
  {
    /// <summary>
    /// 文節を始めない品詞です。
    /// </summary>
    static readonly string[] attached = { "助詞", "助動詞", "判定詞", "接尾辞", "特殊" };

    /// <summary>
    /// -N で指定されたポートで接続を待ち受けます。
    /// </summary>
    /// <param name="args">サーバの引数です。</param>
    public static void Main(string[] args)
    {
      Server.Listen(args, "200 Running KNP (stand-in)", Serve);
    }

    /// <summary>
    /// 一つの接続に応答します。
    /// </summary>
    /// <param name="reader">クライアントからの受信です。</param>
    /// <param name="writer">クライアントへの送信です。</param>
    static void Serve(StreamReader reader, StreamWriter writer)
    {
      string line;
      while((line = reader.ReadLine()) != null && !line.StartsWith("RUN"))
      {
        if(line.StartsWith("QUIT"))
        {
          writer.WriteLine("205 Quit");
          return;
        }
        writer.WriteLine("500 Unknown command");
      }
      if(line == null) return;
      writer.WriteLine("200 OK");

      // From here on, Juman's lines come in, one sentence up to each EOS.
      var sentence = new List<string>();
      var count = 0;
      while((line = reader.ReadLine()) != null)
      {
        if(line != "EOS")
        {
          sentence.Add(line);
          continue;
        }
        var bunsetsu = new List<List<string>>();
        foreach(var morpheme in sentence)
        {
          var fields = morpheme.Split(' ');
          if(bunsetsu.Count == 0 || fields.Length < 4 || !attached.Contains(fields[3]))
            bunsetsu.Add(new List<string>());
          bunsetsu[bunsetsu.Count - 1].Add(morpheme);
        }
        writer.WriteLine("# S-ID:{0}", ++count);
        for(var i = 0; i < bunsetsu.Count; i++)
        {
          var head = i + 1 < bunsetsu.Count ? i + 1 : -1;
          writer.WriteLine("* {0}D", head);
          writer.WriteLine("+ {0}D", head);
          foreach(var morpheme in bunsetsu[i])
            writer.WriteLine(morpheme);
        }
        writer.WriteLine("EOS");
        sentence.Clear();
      }
    }
  }
}
