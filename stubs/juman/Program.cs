// Stand-in for the Windows juman.exe server: a small Juman server for machines without it.
// It speaks the server protocol that Juman.Client uses (Shift_JIS on the socket) and hands the
// morphological analysis to Debian's mecab with the Juman dictionary (mecab-jumandic-utf8).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BrainChild.Nlp.Stubs.Juman
{
  /// <summary>
  /// Jumanサーバの代役です。
  /// </summary>
  public static class Program
  {
    /// <summary>
    /// -N で指定されたポートで接続を待ち受けます。
    /// </summary>
    /// <param name="args">サーバの引数です。</param>
    public static void Main(string[] args)
    {
      Server.Listen(args, "200 Running JUMAN version: 7.0 (stand-in)", Serve);
    }

    /// <summary>
    /// 一つの接続に応答します。
    /// </summary>
    /// <param name="reader">クライアントからの受信です。</param>
    /// <param name="writer">クライアントへの送信です。</param>
    static void Serve(StreamReader reader, StreamWriter writer)
    {
      string command;
      while((command = reader.ReadLine()) != null)
      {
        if(command.StartsWith("QUIT"))
        {
          writer.WriteLine("205 Quit");
          return;
        }
        if(!command.StartsWith("RUN"))
        {
          writer.WriteLine("500 Unknown command");
          continue;
        }
        writer.WriteLine("200 OK");

        // The text ends at a line holding a vertical tab; the answer ends with the same line.
        var lines = new List<string>();
        string line;
        while((line = reader.ReadLine()) != null && line != "\v")
          lines.Add(line);
        foreach(var result in Analyse(lines))
          writer.WriteLine(result);
        writer.WriteLine("\v");
      }
    }

    /// <summary>
    /// mecabで形態素解析し、Jumanの-e2形式の行を返します。
    /// </summary>
    /// <param name="lines">解析する行です。</param>
    /// <returns>形態素ごとの行と、入力行ごとのEOSです。</returns>
    static List<string> Analyse(List<string> lines)
    {
      var start = new ProcessStartInfo("mecab", "-d /var/lib/mecab/dic/juman-utf8");
      start.UseShellExecute = false;
      start.RedirectStandardInput = true;
      start.RedirectStandardOutput = true;
      start.StandardOutputEncoding = new UTF8Encoding(false);
      var results = new List<string>();
      using(var mecab = Process.Start(start))
      {
        var input = new StreamWriter(mecab.StandardInput.BaseStream, new UTF8Encoding(false));
        foreach(var line in lines)
          input.Write(line + "\n");
        input.Close();

        string row;
        while((row = mecab.StandardOutput.ReadLine()) != null)
        {
          if(row == "EOS")
          {
            results.Add(row);
            continue;
          }
          // mecab gives: surface TAB 品詞,細分類,活用型,活用形,原形,読み,意味情報
          var parts = row.Split('\t');
          var surface = parts[0];
          var f = parts[1].Split(new[] { ',' }, 7);
          results.Add(string.Format("{0} {1} {2} {3} 0 {4} 0 {5} 0 {6} 0 {7}",
            surface, f[5] == "*" ? surface : f[5], f[4] == "*" ? surface : f[4],
            f[0], f[1], f[2], f[3], f[6] == "*" ? "NIL" : "\"" + f[6] + "\""));
        }
        mecab.WaitForExit();
      }
      return results;
    }
  }
}
