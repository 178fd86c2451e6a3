/*
 * Starts or connects to a Juman server and exchanges lines of text with it over TCP in Shift_JIS.
 * The protected constructor launches a local process on the given port, retries the connection
 * while the process comes up, and requires a greeting line whose first token is 200. The public
 * constructor does the same handshake with a remote host. CreateLocalServer hands out one shared
 * local instance, which Dispose clears. Each ParseByString sends RUN, expects 200, writes its
 * lines and a "\v" line, then collects reply lines up to the next "\v" line.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace BrainChild.Nlp.Juman
{
  /// <summary>
  /// TCPによるJumanサーバとの通信を行うクラスです。
  /// </summary>
  public class Client : IDisposable
  {
    /// <summary>
    /// ローカルのJumanサーバです。
    /// </summary>
    protected static Client localServer;
    /// <summary>
    /// Jumanプロセスです。
    /// </summary>
    protected Process jumanProcess;
    /// <summary>
    /// Juman通信用のTCPClientです。
    /// </summary>
    protected TcpClient clientConnection;
    /// <summary>
    /// Jumanサーバへの送信を担うStreamWriterです。
    /// </summary>
    protected StreamWriter clientWriter;
    /// <summary>
    /// Jumanサーバからの受信を担うStreamReaderです。
    /// </summary>
    protected StreamReader clientReader;
    /// <summary>
    /// 初回の送信かどうかを取得または設定します。
    /// </summary>
    protected bool isFirst = true;


    /// <summary>
    /// <see cref="Client"/>クラスのインスタンスを初期化します。
    /// </summary>
    /// <param name="jumanPath">jumanサーバのパスです。</param>
    /// <param name="portNumber">ポート番号です。</param>
    protected Client(string jumanPath, uint portNumber)
    {
      // Arg
      var arg = string.Format("-B -e2 -S -N {0}", portNumber);
      
      // Search Juman Path
      if(string.IsNullOrEmpty(jumanPath))
      {
        // Config file catch
        try
        {
          // Any exception from reading the configuration is swallowed, so a missing or broken
          // config file falls through to the PATH search.
          jumanPath = ConfigurationManager.AppSettings["JUMAN_PATH"];
        }catch (Exception)
        {
        }
        
        // Serching
        if(string.IsNullOrEmpty(jumanPath))
        {
          // SearchJumanPath returns an empty string when nothing is found, and that empty path is
          // then passed to the process start unchanged.
          jumanPath = Client.SearchJumanPath();
        }
      }
      
      // Run Juman process
      var sinfo = new ProcessStartInfo(jumanPath, arg);
      sinfo.WindowStyle = ProcessWindowStyle.Hidden;
      jumanProcess = Process.Start(sinfo);
      
      // Connection to local server
      // The new process may not listen yet, so refused tries repeat for a few seconds.
      for(var tries = 1; this.clientConnection == null; tries++)
      {
        try
        {
          // Tries 1 through 49 that fail are caught and followed by a 100 ms pause, so there are
          // about 4.9 s of waits. On try 50 the filter is false, and that SocketException reaches
          // the caller.
          clientConnection = new TcpClient("localhost", (int)portNumber);
        }
        catch (SocketException) when (tries < 50)
        {
          System.Threading.Thread.Sleep(100);
        }
      }
      // The reader and the writer share one network stream. Writes are buffered, so each request
      // must call Flush before its reply is read.
      this.clientReader = new StreamReader(this.clientConnection.GetStream(), System.Text.Encoding.GetEncoding("Shift_JIS"));
      this.clientWriter = new StreamWriter(this.clientConnection.GetStream(), System.Text.Encoding.GetEncoding("Shift_JIS"));
      
      // Handshake
      var rec = this.clientReader.ReadLine();
      // The status is the first space-separated token, so a line such as "200 OK" gives 200. A
      // non-numeric token makes int.Parse throw, and a closed stream (null line) throws here.
      int statusCode = int.Parse(rec.Split(" ".ToArray())[0]);
      if(statusCode != 200) throw new Exception();
    }

    /// <summary>
    /// リモートJumanサーバに接続します。
    /// </summary>
    /// <param name="hostName">リモートサーバのアドレスです。</param>
    /// <param name="portNumber">リモートサーバのポート番号です。</param>
    public Client(string hostName, int portNumber)
    {
      // No process is started here, so jumanProcess stays null and Dispose only closes the
      // connection.
      clientConnection = new TcpClient(hostName, portNumber);
      this.clientReader = new StreamReader(this.clientConnection.GetStream(), System.Text.Encoding.GetEncoding("Shift_JIS"));
      this.clientWriter = new StreamWriter(this.clientConnection.GetStream(), System.Text.Encoding.GetEncoding("Shift_JIS"));
      
      // Handshake
      var rec = this.clientReader.ReadLine();
      int statusCode = int.Parse(rec.Split(" ".ToArray())[0]);
      if(statusCode != 200) throw new Exception();
    }
    
    /// <summary>
    /// PATH環境変数からjuman.exeを探索し、フルパスを取得します。
    /// </summary>
    /// <returns>juman.exeを発見した場合はそのパスを返却し、見つからない場合は空文字を返却します。</returns>
    public static string SearchJumanPath()
    {
      // PATH is split on semicolons, and each entry has its %VAR% references expanded before it is
      // tested.
      var paths = Environment.GetEnvironmentVariable("PATH")
                             .Split(";".ToArray())
                             .Select(p => Environment.ExpandEnvironmentVariables(p))
                             .ToArray();
      // The query is lazy, so Count and then First each test the files again. The result is the
      // first matching directory in PATH order.
      var existsPath = paths.Where(path => File.Exists(System.IO.Path.Combine(path, "juman.exe")))
                            .Select(path => Path.Combine(path, "juman.exe"))
                            ;

      return existsPath.Count() > 0 ? existsPath.First() : string.Empty;
    }

    /// <summary>
    /// ローカルJumanサーバとの通信用TCPClient及びJumanプロセスを破棄し
    /// ローカルJumanサーバへの排他ロックを解除します。
    /// </summary>
    public void Dispose()
    {
      // Each resource is set to null after release, so a second Dispose, such as the finalizer's,
      // skips work already done.
      if(clientConnection != null)
      {
        clientConnection.Close();
        clientConnection = null;
      }
      
      if(jumanProcess != null)
      {
        try
        {
          // Kill failures are ignored. In that case jumanProcess keeps its value.
          this.jumanProcess.Kill();
          this.jumanProcess = null;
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
    /// 通信用TCPClient及びJumanプロセスを破棄するとき、Disposeメソッドを呼び出します。
    /// </summary>
    ~Client()
    {
      this.Dispose();
    }
    

    /// <summary>
    /// ローカルJumanサーバに接続している<see cref="Client"/>クラスのインスタンスを生成します。
    /// </summary>
    /// <param name="portNumber">ポート番号です。</param>
    /// <returns>生成したインスタンスを返却します。</returns>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static Client CreateLocalServer(uint portNumber, string jumanPath = null)
    {
      // Synchronized on a static method locks the type, so concurrent callers cannot start two
      // processes. Once an instance exists, later portNumber and jumanPath arguments are ignored.
      if(Client.localServer == null)
      {
        Client.localServer = new Client(jumanPath, portNumber);        
      }
      return Client.localServer;
      
    }


    /// <summary>
    /// リモートJumanサーバに接続している<see cref="Client"/>クラスのインスタンスを生成します。
    /// </summary>
    /// <param name="hostName">リモートサーバのアドレスです。</param>
    /// <param name="portNumber">ポート番号です。</param>
    /// <returns>生成したインスタンスを返却します。</returns>
    public static Client ConnectRemoteServer(string hostName, uint portNumber)
    {
      // The uint port is cast to int to choose the public remote constructor, not the protected
      // local one.
      return new Client(hostName, (int)portNumber);
    }
 
    
    /// <summary>
    /// テキストから形態素解析した文を返します。
    /// </summary>
    /// <param name="text">形態素解析にかけるテキストです。</param>
    /// <returns>形態素解析した文を返します。</returns>
    public string[] ParseByString(string text)
    {
      var results = new List<string>();
      
      // RUN is sent again on every call, and each call must get its own 200 before the text is
      // written.
      this.clientWriter.WriteLine("RUN");
      this.clientWriter.Flush();
      var res = this.clientReader.ReadLine();
      int statusCode = int.Parse(res.Split(" ".ToArray())[0]);
      if(statusCode != 200) throw new Exception();
      
      clientWriter.WriteLine(text);
      // A line holding only a vertical tab marks the end of the input. The server's reply ends
      // with the same marker.
      clientWriter.WriteLine("\v");
      clientWriter.Flush();
      
      var itr = string.Empty;
      // Lines are gathered until one equals "\v" exactly. That marker is not added to the results.
      while((itr = clientReader.ReadLine()) != "\v"){
        // The server closed the stream before its end line.
        if(itr == null) throw new EndOfStreamException();
        results.Add(itr);
      }
      
      return results.ToArray();
    }
    
    /// <summary>
    /// テキストから形態素解析した文を返します。
    /// </summary>
    /// <param name="texts">形態素解析にかけるテキストです。</param>
    /// <returns>形態素解析した文を返します。</returns>
    public string[] ParseByString(params string[] texts)
    {
      // A string[] argument binds here, while a single string binds to the string overload. A text
      // with embedded newlines goes out as several lines.
      var results = new List<string>();
      
      clientWriter.WriteLine("RUN");
      clientWriter.Flush();
      var res = this.clientReader.ReadLine();
      int statusCode = int.Parse(res.Split(" ".ToArray())[0]);
      if(statusCode != 200) throw new Exception();

      foreach(var text in texts)
        clientWriter.WriteLine(text);
      clientWriter.WriteLine("\v");
      clientWriter.Flush();
      
      var itr = string.Empty;
      // As in the single-text overload, the closing "\v" line is dropped from the results.
      while((itr = clientReader.ReadLine()) != "\v"){
        if(itr == null) throw new EndOfStreamException();
        results.Add(itr);
      }
      
      return results.ToArray();
    }
    
    /// <summary>
    /// テキストから形態素解析した文を返します。
    /// </summary>
    /// <param name="texts">形態素解析にかけるテキストです。</param>
    /// <returns>形態素解析した文を返します。</returns>
    public string[] ParseByString(IEnumerable<string> texts)
    {
      var results = new List<string>();
      
      clientWriter.WriteLine("RUN");
      clientWriter.Flush();
      var res = this.clientReader.ReadLine();
      int statusCode = int.Parse(res.Split(" ".ToArray())[0]);
      if(statusCode != 200) throw new Exception();

      // The sequence is enumerated exactly once, inside this request, so a lazy sequence is
      // evaluated while the connection is in use.
      foreach(var text in texts)
        clientWriter.WriteLine(text);
      clientWriter.WriteLine("\v");
      clientWriter.Flush();
      
      var itr = string.Empty;
      while((itr = clientReader.ReadLine()) != "\v"){
        if(itr == null) throw new EndOfStreamException();
        results.Add(itr);
      }
      
      return results.ToArray();
    }
    
    

  }
}
