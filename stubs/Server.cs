// Shared by the juman.exe and knp.exe stand-ins: listens on the loopback at the port given by -N
// and serves each connection on its own thread, Shift_JIS on the socket.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BrainChild.Nlp.Stubs
{
  /// <summary>
  /// 代役サーバの接続の待ち受けを担うクラスです。
  /// </summary>
  static class Server
  {
    /// <summary>
    /// -N で指定されたポートで接続を待ち受け、接続ごとに挨拶してから応答させます。
    /// </summary>
    /// <param name="args">サーバの引数です。</param>
    /// <param name="greeting">接続直後に送る行です。</param>
    /// <param name="serve">一つの接続に応答する処理です。</param>
    public static void Listen(string[] args, string greeting, Action<StreamReader, StreamWriter> serve)
    {
      var port = int.Parse(args[Array.IndexOf(args, "-N") + 1]);
      var listener = new TcpListener(IPAddress.Loopback, port);
      listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      listener.Start();
      while(true)
      {
        var connection = listener.AcceptTcpClient();
        new Thread(() =>
        {
          using(connection)
          {
            var writer = new StreamWriter(connection.GetStream(), Encoding.GetEncoding("Shift_JIS")) { AutoFlush = true };
            writer.WriteLine(greeting);
            serve(new StreamReader(connection.GetStream(), Encoding.GetEncoding("Shift_JIS")), writer);
          }
        }).Start();
      }
    }
  }
}
