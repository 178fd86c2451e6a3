using System;
using System.Runtime.CompilerServices;

namespace BrainChild.Nlp.Knp
{
    /// <summary>
    /// <see cref="Juman.Client"/>と<see cref="Client"/>を同時に立ち上げて、
    /// テキストを日本語構文分析にかけるクライアントクラスです。
    /// </summary>
    public class LocalCombinedClient : IDisposable
    {
        /// <summary>
        /// シングルトンインスタンスです。
        /// </summary>
        protected static LocalCombinedClient instance;
        /// <summary>
        /// <see cref="Juman.Client"/>インスタンスです。
        /// </summary>
        protected BrainChild.Nlp.Juman.Client jumanClient;
        /// <summary>
        /// <see cref="Client"/>インスタンスです。
        /// </summary>
        protected Client knpClient;

        /// <summary>
        /// <see cref="LocalCombinedClient"/>クラスのインスタンスを初期化します。
        /// </summary>
        /// <param name="jumanPath">jmnファイルを含むディレクトリへのパスです。</param>
        /// <param name="knpPath">knpファイルを含むディレクトリへのパスです。</param>
        /// <param name="jumanPortNumber">Jumanサーバが通信に使用するポート番号です。</param>
        /// <param name="knpPortNumber">KNPサーバが通信に使用するポート番号です。</param>
        protected LocalCombinedClient(string jumanPath, string knpPath, uint jumanPortNumber, uint knpPortNumber)
        {
            // Juman starts first; if its process or handshake fails, the constructor throws before
            // any KNP process is started.
            this.jumanClient = BrainChild.Nlp.Juman.Client.CreateLocalServer(jumanPortNumber, jumanPath);
            this.knpClient = Client.CreateLocalServer(knpPortNumber, knpPath);
        }

        /// <summary>
        /// シングルトンのインスタンスを生成します。
        /// </summary>
        /// <param name="jumanPath">jmnファイルを含むディレクトリへのパスです。</param>
        /// <param name="knpPath">knpファイルを含むディレクトリへのパスです。</param>
        /// <param name="jumanPortNumber">Jumanサーバが通信に使用するポート番号です。</param>
        /// <param name="knpPortNumber">KNPサーバが通信に使用するポート番号です。</param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static LocalCombinedClient CreateInstance(string jumanPath = null, string knpPath = null, uint? jumanPortNumber = null, uint? knpPortNumber = null)
        {
            // Only the first call's paths and ports are used; later calls return the existing pair
            // and ignore their arguments. Ports default to 1117 for Juman and 1118 for KNP.
            if (instance == null)
                instance = new LocalCombinedClient(jumanPath, knpPath, jumanPortNumber ?? 1117, knpPortNumber ?? 1118);

            return instance;
        }

        /// <summary>
        /// <see cref="Juman.Client"/>、<see cref="Client"/>、シングルトンインスタンスを破棄し、排他ロックを解除します。
        /// </summary>
        public void Dispose()
        {
            if (jumanClient != null)
            {
                jumanClient.Dispose();
                jumanClient = null;
            }
            if (knpClient != null)
            {
                knpClient.Dispose();
                knpClient = null;
            }
            // Clearing the static field, when it holds this instance, lets the next CreateInstance
            // start a fresh pair.
            if (instance == this)
                instance = null;
        }

        /// <summary>
        /// <see cref="LocalCombinedClient"/>を破棄するとき、Disposeメソッドを呼び出します。
        /// </summary>
        ~LocalCombinedClient()
        {
            this.Dispose();
        }

        /// <summary>
        /// テキストから構文解析した文を返します。
        /// </summary>
        /// <param name="text">構文解析にかけるテキストです。</param>
        /// <returns>構文解析した文を返します。</returns>
        public string[] ParseByString(string text)
        {
            // Juman's analysis lines are fed to KNP as its input, so Juman must run first.
            var anas = this.jumanClient.ParseByString(text);
            return this.knpClient.ParseByString(anas);
        }

        /// <summary>
        /// 複数のテキストから構文解析した文を返却します。
        /// </summary>
        /// <param name="texts">構文解析にかけるテキスト列です。</param>
        /// <returns>構文解析した文を返します。</returns>
        public string[] ParseByString(System.Collections.Generic.IEnumerable<string> texts)
        {
            // All texts go through one Juman request, and KNP returns one parse for each EOS line
            // of Juman's output.
            var anas = this.jumanClient.ParseByString(texts);
            return this.knpClient.ParseByString(anas);
        }
    }
}
