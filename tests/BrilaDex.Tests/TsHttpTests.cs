/*
 * Starts an HttpListener on a loopback port and drives TsHttp through a GET, a form POST and a
 * file download against it. A second test checks the error results when nothing is listening.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BrilaDex.Tests
{
    /// <summary>
    /// TsHttp 對本機 HttpListener 的 GET、POST 與下載
    /// </summary>
    public class TsHttpTests
    {
        /// <summary>
        /// 取一個目前沒人使用的本機埠號
        /// </summary>
        static int FreePort()
        {
            // Port 0 makes the system choose a free port. The probe is stopped right away so the
            // port can be reused, though another process could take it in between.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// GET 回覆固定內容，POST 回覆收到的表單內容
        /// </summary>
        static async Task Serve(HttpListener listener, int requests)
        {
            for (int i = 0; i < requests; i++)
            {
                // GET and download get the fixed reply. POST echoes its body back, so the test
                // sees exactly how TsHttp encoded the form.
                HttpListenerContext ctx = await listener.GetContextAsync();
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(ctx.Request.HttpMethod == "POST" ? body : "台積電,598.25");
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
            }
        }

        [Fact]
        public async Task GetPostAndDownloadReachTheServer()
        {
            string url = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Serves exactly three requests, and awaiting it later confirms that all three calls
            // reached the server.
            Task server = Serve(listener, 3);

            Assert.Equal("台積電,598.25", await TsHttp.HttpGetAsync(url + "quote"));
            var form = new Dictionary<string, string> { { "name", "coconut" }, { "qty", "30" } };
            Assert.Equal("name=coconut&qty=30", await TsHttp.HttpPostAsync(url + "order", form));
            string file = Path.GetTempFileName();
            // GetTempFileName has already created the file, so the download must overwrite it.
            Assert.True(await TsHttp.DownloadFileAsync(url + "file", file));
            Assert.Equal("台積電,598.25", File.ReadAllText(file));

            await server;
            listener.Stop();
            File.Delete(file);
        }

        [Fact]
        public async Task ClosedPortGivesErrors()
        {
            // No listener is on this port, so the connection fails. GET and POST (here called
            // without a form) return "!err!", and the download returns false rather than throwing.
            string url = $"http://127.0.0.1:{FreePort()}/";
            Assert.Equal("!err!", await TsHttp.HttpGetAsync(url));
            Assert.Equal("!err!", await TsHttp.HttpPostAsync(url));
            Assert.False(await TsHttp.DownloadFileAsync(url, Path.Combine(Path.GetTempPath(), "brila-none.txt")));
        }
    }
}
