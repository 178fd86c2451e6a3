using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace BrainChild.Nlp.Knp
{
  /// <summary>
  /// KNPサーバと通信するクラスです。
  /// このクラスを利用する場合はKNPサーバが立っている必要があります。
  /// </summary>
  public class Client : IDisposable
  {
    /// <summary>
    /// ローカルのKNPサーバです。
    /// </summary>
    protected static Client localServer;
    /// <summary>
    /// KNPプロセスです。
    /// </summary>
    protected Process knpProcess;
    /// <summary>
    /// KNP通信用のTCPClientです。
    /// </summary>
    protected TcpClient clientConnection;
    /// <summary>
    /// KNPサーバへの送信を担うStreamWriterです。
    /// </summary>
    protected StreamWriter clientWriter;
    /// <summary>
    /// KNPサーバからの受信を担うStreamReaderです。
    /// </summary>
    protected StreamReader clientReader;
    /// <summary>
    /// 初回の送信かどうかを取得または設定します。
    /// </summary>
    protected bool isFirst = true;


    /// <summary>
    /// <see cref="Client"/>クラスのインスタンスを初期化します。
    /// </summary>
    /// <param name="knpPath">knpサーバのパスです。</param>
    /// <param name="portNumber">ポート番号です。</param>
    protected Client(string knpPath, uint portNumber)
    {
      // Arg
      var arg = string.Format("-tab -S -N {0}", portNumber);
      
      // Search KNP Path
      if(string.IsNullOrEmpty(knpPath))
      {
        // Config file catch
        try
        {
          // Any exception from reading the configuration is swallowed, so a missing or broken
          // config falls through to the PATH search.
          knpPath = ConfigurationManager.AppSettings["KNP_PATH"];
        }catch (Exception)
        {
        }
        
        // Serching
        if(string.IsNullOrEmpty(knpPath))
        {
          // SearchKnpPath returns an empty string when knp.exe is not found, and Process.Start
          // then throws.
          knpPath = Client.SearchKnpPath();
        }
      }
      
      // Run KNP process
      var sinfo = new ProcessStartInfo(knpPath, arg);
      sinfo.WindowStyle = ProcessWindowStyle.Hidden;
      // The process is given the same port that the connection below uses.
      knpProcess = Process.Start(sinfo);
      
      // Connection to local server
      // The new process may not listen yet, so refused tries repeat for a few seconds.
      for(var tries = 1; this.clientConnection == null; tries++)
      {
        try
        {
          clientConnection = new TcpClient("localhost", (int)portNumber);
        }
        catch (SocketException) when (tries < 50)
        {
          System.Threading.Thread.Sleep(100);
        }
      }
      // Reader and writer share one stream and both use Shift_JIS; characters it cannot encode are
      // replaced when written.
      this.clientReader = new StreamReader(this.clientConnection.GetStream(), System.Text.Encoding.GetEncoding("Shift_JIS"));
      this.clientWriter = new StreamWriter(this.clientConnection.GetStream(), System.Text.Encoding.GetEncoding("Shift_JIS"));
      
      // Handshake
      var rec = this.clientReader.ReadLine();
      // The greeting's first space-separated token must be 200; a non-numeric token throws
      // FormatException.
      int statusCode = int.Parse(rec.Split(" ".ToArray())[0]);
      if(statusCode != 200) throw new Exception();

      // Change mode
      this.clientWriter.WriteLine("RUN");
      // Flush is needed because the writer buffers; without it the server never sees RUN and the
      // ReadLine below blocks.
      this.clientWriter.Flush();
      statusCode = int.Parse(this.clientReader.ReadLine().Split(" ".ToArray())[0]);
      if(statusCode != 200) throw new Exception();
    }

    /// <summary>
    /// リモートKNPサーバに接続します。
    /// </summary>
    /// <param name="hostName">リモートサーバのアドレスです。</param>
    /// <param name="portNumber">リモートサーバのポート番号です。</param>
    public Client(string hostName, int portNumber)
    {
      clientConnection = new TcpClient(hostName, portNumber);
      this.clientReader = new StreamReader(this.clientConnection.GetStream(), System.Text.Encoding.GetEncoding("Shift_JIS"));
      this.clientWriter = new StreamWriter(this.clientConnection.GetStream(), System.Text.Encoding.GetEncoding("Shift_JIS"));
      
      // Handshake
      var rec = this.clientReader.ReadLine();
      int statusCode = int.Parse(rec.Split(" ".ToArray())[0]);
      if(statusCode != 200) throw new Exception();

      // Change mode
      this.clientWriter.WriteLine("RUN");
      this.clientWriter.Flush();
      statusCode = int.Parse(this.clientReader.ReadLine().Split(" ".ToArray())[0]);
      if(statusCode != 200) throw new Exception();
    }
    
    /// <summary>
    /// PATH環境変数からKNP.exeを探索し、フルパスを取得します。
    /// </summary>
    /// <returns>knp.exeを発見した場合はそのパスを返却し、見つからない場合は空文字を返却します。</returns>
    public static string SearchKnpPath()
    {
      var paths = Environment.GetEnvironmentVariable("PATH")
                             .Split(";".ToArray())
                             .Select(p => Environment.ExpandEnvironmentVariables(p))
                             .ToArray();
      // PATH entries are tried in order and the first folder holding knp.exe wins; references such
      // as %SystemRoot% are expanded first.
      var existsPath = paths.Where(path => File.Exists(System.IO.Path.Combine(path, "knp.exe")))
                            .Select(path => Path.Combine(path, "knp.exe"))
                            ;

      return existsPath.Count() > 0 ? existsPath.First() : string.Empty;
    }

    /// <summary>
    /// ローカルKNPサーバとの通信用TCPClient及びKNPプロセスを破棄し
    /// ローカルKNPサーバへの排他ロックを解除します。
    /// </summary>
    public void Dispose()
    {
      if(clientConnection != null)
      {
        clientConnection.Close();
        clientConnection = null;
      }
      
      if(knpProcess != null)
      {
        try
        {
          // Kill throws if the process has already exited; the exception is ignored and the field
          // keeps its value.
          this.knpProcess.Kill();
          this.knpProcess = null;
        }
        catch (Exception)
        {
        }
      }
      
      if(localServer == this)
      {
        // Clearing the shared instance, when it is this one, lets the next CreateLocalServer start a
        // new process.
        localServer = null;
      }
    }

    /// <summary>
    /// 通信用TCPClient及びKNPプロセスを破棄するとき、Disposeメソッドを呼び出します。
    /// </summary>
    ~Client()
    {
      this.Dispose();
    }
    

    /// <summary>
    /// ローカルKNPサーバに接続している<see cref="Client"/>クラスのインスタンスを生成します。
    /// </summary>
    /// <param name="portNumber">ポート番号です。</param>
    /// <returns>生成したインスタンスを返却します。</returns>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static Client CreateLocalServer(uint portNumber, string knpPath = null, string jumanPath = null)
    {
      if(Client.localServer == null)
      {
        // Only the first call's port and path take effect; later calls return the same instance.
        Client.localServer = new Client(knpPath,portNumber);        
      }
      return Client.localServer;
      
    }


    /// <summary>
    /// リモートKNPサーバに接続している<see cref="Client"/>クラスのインスタンスを生成します。
    /// </summary>
    /// <param name="hostName">リモートサーバのアドレスです。</param>
    /// <param name="portNumber">ポート番号です。</param>
    /// <returns>生成したインスタンスを返却します。</returns>
    public static Client ConnectRemoteServer(string hostName, uint portNumber)
    {
      // The unchecked uint-to-int cast turns ports above 2147483647 into negative numbers, which
      // TcpClient rejects.
      return new Client(hostName, (int)portNumber);
    }
 
    
    /// <summary>
    /// テキストから構文解析した文を返します。
    /// </summary>
    /// <param name="texts">構文解析にかけるテキスト列です。</param>
    /// <returns>構文解析した文を返します。</returns>
    public string[] ParseByString(params string[] texts)
    {
      var results = new List<string>();
      
      // Each text is written as one line; one parse, closed by its EOS line, is read for each EOS
      // line written, and at least one.
      foreach(var text in texts)
        this.clientWriter.WriteLine(text);
      clientWriter.Flush();
      
      for(var count = Math.Max(1, texts.Count(text => text == "EOS")); count > 0; count--)
      {
        var itr = string.Empty;
        while((itr = clientReader.ReadLine()) != "EOS"){
          // The server closed the stream before its end line.
          if(itr == null) throw new EndOfStreamException();
          results.Add(itr);
        }
      
        // The loop stops on the EOS line without keeping it, so it is added back to mark the end of
        // each parse.
        results.Add("EOS");
      }
      return results.ToArray();
    }
    
    /// <summary>
    /// テキストから構文解析した文を返します。
    /// </summary>
    /// <param name="texts">構文解析にかけるテキストです。</param>
    /// <returns>構文解析した文を返します。</returns>
    public string[] ParseByString(IEnumerable<string> texts)
    {
      var results = new List<string>();
      
      foreach(var text in texts)
        this.clientWriter.WriteLine(text);
      clientWriter.Flush();
      
      for(var count = Math.Max(1, texts.Count(text => text == "EOS")); count > 0; count--)
      {
        var itr = string.Empty;
        while((itr = clientReader.ReadLine()) != "EOS"){
          if(itr == null) throw new EndOfStreamException();
          results.Add(itr);
        }
      
        results.Add("EOS");
      }
      return results.ToArray();
    }
    
    

  }
}
