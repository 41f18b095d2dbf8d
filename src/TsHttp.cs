/*
 * Wraps HttpClient for a simple GET, a form POST and a streaming file download. Each call creates
 * and disposes its own handler and client, follows redirects, and sets a timeout and a fixed
 * browser-style User-Agent. The two string methods return the response body whatever the status
 * code and return "!err!" on any exception. The download returns false on any failure, including a
 * non-success status.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;


public static class TsHttp
{
    #region ＨＴＴＰ下載
    /// <summary>
    /// 以GET方法發送請求
    /// </summary>
    /// <param name="url">若為Https則套用預設憑證</param>
    static public async Task<string> HttpGetAsync(string url, int timeoutSeconds = 20)
    {
        using (var handler = new HttpClientHandler())
        {
            handler.AllowAutoRedirect = true; // 允許自動重定向
            using (var client = new HttpClient(handler))
            {
                // The timeout covers the whole request including the body, because GetAsync
                // buffers the content by default.
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 5.1)");

                string rtStr = "";
                try
                {
                    // No status check is made, so an error page's body is returned just like data.
                    HttpResponseMessage hr = await client.GetAsync(url);
                    rtStr = await hr.Content.ReadAsStringAsync();
                }
                catch
                {
                    // Callers detect failure only by comparing with "!err!", since a successful
                    // body may be empty.
                    return "!err!";  //使用者端加密軟體常誤判惡意阻擋
                }
                return rtStr;
            }
        }
    }
    /// <summary>
    /// 用 ＰＯＳＴ方式請求
    /// </summary>
    /// <param name="url">post方式的目標</param>
    /// <param name="paramList">以表單編碼方式放入請求內容</param>
    /// <param name="timeoutSeconds">timeout時限大概</param>
    static public async Task<string> HttpPostAsync(string url, Dictionary<string, string> paramList = null, int timeoutSeconds = 20)
    {
        using (var handler = new HttpClientHandler())
        {
            handler.AllowAutoRedirect = true;
            using (var client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 5.1)");

                HttpContent content;
                // A null paramList posts an empty body; otherwise the pairs are sent as
                // application/x-www-form-urlencoded.
                if (paramList != null)
                {
                    content = new FormUrlEncodedContent(paramList);
                }
                else
                {
                    content = new StringContent(string.Empty);
                }

                string rtStr = "";
                try
                {
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    rtStr = await response.Content.ReadAsStringAsync();
                }
                catch
                {
                    return "!err!";
                }
                return rtStr;
            }
        }
    }

    /// <summary>
    /// 下載檔案(不限大小)到目的地
    /// 可自訂OnData，讓您接著下一步想做的事情
    /// </summary>
    static public async Task<bool> DownloadFileAsync(string url, string file, int timeoutSeconds = 60, Action<byte[], int> onData = null, int bufferSize = 81920)
    {
        try
        {
            using (var handler = new HttpClientHandler())
            {
                handler.AllowAutoRedirect = true;       // 以GET發送要求，可接受自動轉導

                using (var client = new HttpClient(handler))
                {
                    client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 5.1)");

                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // to disk instead of buffered in memory.
                    using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // A non-2xx status throws here, and the outer catch returns false before
                        // any file is created.
                        response.EnsureSuccessStatusCode();

                        using (var stream = await response.Content.ReadAsStreamAsync())
                        {
                            // FileMode.Create overwrites an existing file; if the transfer fails
                            // midway, the partial file stays on disk.
                            using (var fileStream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                var buffer = new byte[bufferSize];
                                int bytesRead;
                                //注意：這是不受長度控制的模式，可串流下載大檔
                                var start = DateTime.Now;
                                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    fileStream.Write(buffer, 0, bytesRead);

                                    if (onData != null)
                                    {
                                        var end = DateTime.Now;
                                        var sec = (end - start).TotalSeconds;
                                        // 每隔 timeoutSeconds/2 秒呼叫一次回呼函式
                                        if (sec > timeoutSeconds / 2)
                                        {
                                            onData(buffer, bytesRead);
                                            start = end;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }
        catch
        {
            // Timeouts, network errors and file errors all end here as false, without the cause.
            return false;
        }
    }
    #endregion

}
