/*
 * Runs a small hand-written HTTP/1.1 server over raw TcpClient connections on the loopback
 * interface. Start binds a free port and runs a background accept loop, which hands each
 * connection to the thread pool. On a pool thread, Handle reads the headers up to the blank line,
 * checks Host and reads any POST body. It then routes to an index page, a report page, or the
 * form-encoded /api/exempt action endpoint. Add numbers each report by its list position, and that
 * number appears both as the /r/N/ path segment and as the "s" form field. Because handlers run
 * concurrently, the session list and every session call go through the Sync lock.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

namespace War3MapCheck
{
    // 本地交互服务：HTML 里需要往回发请求的操作（加/撤白名单、优化）通过它处理。
    //   监听回环 127.0.0.1 的随机端口，页面里的操作走 fetch(/api/exempt)。
    internal static class WebUi
    {
        private static TcpListener _ls;
        /// <summary>
        /// Guards Sess and every Render or action call on a session, since several pool threads can
        /// handle requests at once.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Position in this list equals WebSession.Index, because Add assigns Count before
        /// appending and nothing here removes entries.
        /// </summary>
        private static readonly List<WebSession> Sess = new List<WebSession>();
        // 监听端口：交互服务启动成功后才 >0。
        public static int Port = 0;
        public static int Count { get { return Sess.Count; } }
        public static string UrlRoot { get { return "http://127.0.0.1:" + Port + "/"; } }
        public static string ApiUrl { get { return "http://127.0.0.1:" + Port + "/api/exempt"; } }
        public static string UrlFor(WebSession s) { return "http://127.0.0.1:" + Port + "/r/" + s.Index + "/"; }

        /// <summary>
        /// Ok and Fail carry only a message; the With variants add an HTML fragment that Json emits
        /// as the extra html field.
        /// </summary>
        public static WebResult Ok(string m) { return new WebResult { Ok = true, Msg = m }; }
        public static WebResult OkWith(string m, string html) { return new WebResult { Ok = true, Msg = m, Html = html }; }
        public static WebResult Fail(string m) { return new WebResult { Ok = false, Msg = m }; }
        public static WebResult FailWith(string m, string html) { return new WebResult { Ok = false, Msg = m, Html = html }; }

        public static string Esc(string s)
        {
            // Null or empty input yields an empty string rather than throwing.
            if (string.IsNullOrEmpty(s)) { return ""; }
            // Ampersand is replaced first so the entities added by the later replacements are not
            // escaped a second time; single quotes are left as they are.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        // 启动。只监听 127.0.0.1，不对外
        public static bool Start()
        {
            try
            {
                // Port 0 asks the OS for any free port; the real number is read back from
                // LocalEndpoint once the listener has started.
                TcpListener ls = new TcpListener(IPAddress.Loopback, 0);
                ls.Start();
                _ls = ls;
                Port = ((IPEndPoint)ls.LocalEndpoint).Port;
                Thread th = new Thread(delegate() { Loop(ls); });
                // A background thread does not keep the process alive when the tool exits.
                th.IsBackground = true;
                th.Name = "webui";
                th.Start();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[提示] 本地交互服务启动失败（" + ex.Message + "），本次改为直接打开 html 文件。");
                return false;
            }
        }

        // 注册一份报告：分配编号。
        public static WebSession Add(WebSession s)
        {
            // Numbering and appending under one lock gives concurrent Adds distinct consecutive
            // indexes that match list position.
            lock (Sync) { s.Index = Sess.Count; Sess.Add(s); }
            return s;
        }

        private static void Loop(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch { break; }	// 监听器被关掉了（工具退出），退出循环
                TcpClient cc = c;
                // 每个连接交给线程池处理，监听线程只管接受连接。
                ThreadPool.QueueUserWorkItem(delegate(object o)
                {
                    try { Handle(cc); }
                    catch { }	// 任何异常都不影响监听线程，由线程自己关客户端连接
                    finally { try { cc.Close(); } catch { } }
                });
            }
        }

        private static void Handle(TcpClient c)
        {
            // With this timeout a stalled client makes Read throw, and the catch below then ends
            // the handler.
            try { c.ReceiveTimeout = 20000; } catch { }
            NetworkStream st = c.GetStream();
            byte[] chunk = new byte[65536];
            MemoryStream raw = new MemoryStream();
            // Becomes the offset just past the first CRLF CRLF, which is where the body starts.
            int hdrEnd = -1;

            while (true)
            {
                int n;
                try { n = st.Read(chunk, 0, chunk.Length); }
                catch { return; }
                if (n <= 0) { return; }
                raw.Write(chunk, 0, n);
                // GetBuffer returns the backing array, which can be longer than the data written,
                // so the scan is bounded by raw.Length; each read rescans from the start.
                byte[] bb = raw.GetBuffer();
                int len = (int)raw.Length;
                for (int i0 = 0; i0 + 3 < len; i0++)
                {
                    if (bb[i0] == 13 && bb[i0 + 1] == 10 && bb[i0 + 2] == 13 && bb[i0 + 3] == 10)
                    {
                        // For "GET / HTTP/1.1\r\nHost: x\r\n\r\n" the pattern starts at offset 23,
                        // so hdrEnd is 27, the full length.
                        hdrEnd = i0 + 4;
                        break;
                    }
                }
                if (hdrEnd >= 0) { break; }
                // 请求头总是很小，迟迟没读到空行说明不是正常请求，直接放弃这个连接，别继续在内存里囤
                if (len > 1048576) { return; }
            }

            // Bytes past hdrLen in this buffer may already be body bytes that arrived in the same
            // read.
            byte[] rawBytes = raw.GetBuffer();
            int hdrLen = hdrEnd;
            string req = Encoding.UTF8.GetString(rawBytes, 0, hdrLen);
            string[] lines = req.Replace("\r\n", "\n").Split('\n');
            string first = lines.Length > 0 ? lines[0] : "";
            // "POST /api/exempt HTTP/1.1" gives method POST and path /api/exempt; with fewer than
            // two parts the connection closes with no response.
            string[] fl = first.Split(' ');
            if (fl.Length < 2) { return; }
            string method = fl[0].ToUpperInvariant();
            string path = fl[1];

            int clen = 0;
            string host = "";
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon < 0) { continue; }
                string k = lines[i].Substring(0, colon).Trim().ToLowerInvariant();
                string v = lines[i].Substring(colon + 1).Trim();
                // An unparsable value leaves clen at 0, and a repeated header overwrites the
                // earlier one, as host does too.
                if (k == "content-length") { int.TryParse(v, out clen); }
                else if (k == "host") { host = v; }
            }

            // 只认环回来源的 Host：虽然只听 127.0.0.1，DNS rebinding / 本机其它程序仍有可能
            // 构造跨域的浏览器请求打到这里去改报告，Host 不对一律 403。
            string pathOnly = path;
            int q = pathOnly.IndexOf('?');
            if (q >= 0) { pathOnly = pathOnly.Substring(0, q); }
            if (!(host.StartsWith("127.0.0.1:", StringComparison.Ordinal) ||
                  host.StartsWith("localhost:", StringComparison.OrdinalIgnoreCase)))
            {
                SendText(c, "403 Forbidden", "text/plain; charset=utf-8", "本服务只对 127.0.0.1 提供");
                return;
            }

            // 读完整个请求体（ReceiveTimeout 20秒防挂死）：头和体"一起读到"的那部分直接沿用，不会丢；
            // 对这个项目只有表单小内容在传，不需要处理 chunked 之类。
            byte[] body = new byte[0];
            // Only a POST with a positive Content-Length gets a body; every other request keeps
            // the empty array.
            if (clen > 0 && method == "POST")
            {
                MemoryStream bs = new MemoryStream();
                // Bytes already read past the header are carried over before reading more from the
                // stream.
                int got = (int)raw.Length - hdrLen;
                if (got > 0) { bs.Write(rawBytes, hdrLen, got); }
                // A read error or end of stream stops the loop, and whatever arrived so far is
                // kept.
                while (bs.Length < clen)
                {
                    int n2;
                    try { n2 = st.Read(chunk, 0, chunk.Length); }
                    catch { break; }
                    if (n2 <= 0) { break; }
                    bs.Write(chunk, 0, n2);
                }
                body = bs.ToArray();
            }

            // The root is answered for any method, not just GET.
            if (pathOnly == "/" || pathOnly.Length == 0)
            {
                // 入口：只有一份就直接转过去；多份才列个目录让人挑。
                lock (Sync)
                {
                    if (Sess.Count == 0) { SendText(c, "404 Not Found", "text/plain; charset=utf-8", "没有报告"); return; }
                    // With exactly one report the browser is sent straight to it, so a single
                    // report never shows the list page.
                    if (Sess.Count == 1) { SendRedirect(c, "/r/0/"); return; }
                    StringBuilder pg = new StringBuilder();
                    pg.Append("<!DOCTYPE html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>检查报告列表</title>")
                      .Append("<style>body{font-family:'Microsoft YaHei',sans-serif;background:#f5f6f8;color:#222;margin:0;padding:26px 30px;line-height:1.9}")
                      .Append("a{color:#0b5cad;text-decoration:none}a:hover{text-decoration:underline}h1{font-size:20px}</style></head><body>")
                      .Append("<h1>本次共 ").Append(Sess.Count).Append(" 份报告</h1><ul>");
                    foreach (WebSession sx in Sess)
                    {
                        // Each link uses sx.Index, which matches the list position that the /r/
                        // branch looks up.
                        pg.Append("<li><a href=\"/r/").Append(sx.Index).Append("/\">").Append(Reporter.E(sx.Title))
                          .Append("</a></li>");
                    }
                    pg.Append("</ul></body></html>");
                    SendText(c, "200 OK", "text/html; charset=utf-8", pg.ToString());
                }
                return;
            }

            if (method == "GET" && pathOnly.StartsWith("/r/", StringComparison.Ordinal))
            {
                int idx;
                // "/r/3/" gives "3". A trailing path such as "/r/3/x" fails TryParse and gets a
                // 404.
                if (!int.TryParse(pathOnly.Substring(3).TrimEnd('/'), out idx)) idx = -1;
                WebSession s = null;
                // The index is bounds-checked under the lock; Render is also locked because
                // actions on other threads change session state.
                lock (Sync) { if (idx >= 0 && idx < Sess.Count) { s = Sess[idx]; } }
                if (s == null) { SendText(c, "404 Not Found", "text/plain; charset=utf-8", "报告不存在"); return; }
                string html;
                lock (Sync) { html = s.Render(); }
                SendText(c, "200 OK", "text/html; charset=utf-8", html);
                return;
            }

            if (method == "POST" && pathOnly == "/api/exempt")
            {
                Dictionary<string, string> f = Form(Encoding.UTF8.GetString(body));
                WebResult res;
                lock (Sync)
                {
                    int sidx = 0;
                    // TryParse leaves 0 on failure, so a missing or malformed "s" selects the
                    // first report whenever one exists.
                    int.TryParse(Get(f, "s"), out sidx);
                    WebSession s = (sidx >= 0 && sidx < Sess.Count) ? Sess[sidx] : null;
                    if (s == null)
                    {
                        res = Fail("页面和工具对不上（工具可能重启过），刷新一下报告页");
                    }
                    else
                    {
                        string op = Get(f, "op");
                        if (op == "add")
                        {
                            int ix = -1;
                            // A missing or bad idx reaches AddExempt as -1.
                            int.TryParse(Get(f, "idx"), out ix);
                            res = s.AddExempt(ix, Get(f, "rsn"));
                        }
                        else if (op == "del")
                        {
                            res = s.DelExempt(Get(f, "exid"));
                        }
                        else if (op == "addkind")
                        {
                            res = s.AddKind(Get(f, "kind"), Get(f, "rsn"));
                        }
                        else if (op.StartsWith("opt", StringComparison.Ordinal))
                        {
                            res = s.Optimize(f);
                        }
                        else if (op == "delkind")
                        {
                            res = s.DelKind(Get(f, "kind"));
                        }
                        else
                        {
                            res = Fail("未知操作");
                        }
                    }
                }
                // The HTTP status is always 200; success or failure travels in the JSON ok field.
                SendText(c, "200 OK", "application/json; charset=utf-8", Json(res));
                return;
            }

            SendText(c, "404 Not Found", "text/plain; charset=utf-8", "not found");
        }

        // application/x-www-form-urlencoded 解析；fetch 那边就只用这一种格式传值。
        private static Dictionary<string, string> Form(string body)
        {
            // Keys compare ordinally, and a duplicate key keeps its last value.
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (body.Length == 0) { return d; }
            string[] pairs = body.Split('&');
            for (int i = 0; i < pairs.Length; i++)
            {
                if (pairs[i].Length == 0) { continue; }
                int eq = pairs[i].IndexOf('=');
                string k = eq < 0 ? pairs[i] : pairs[i].Substring(0, eq);
                string v = eq < 0 ? "" : pairs[i].Substring(eq + 1);
                // '+' becomes a space before unescaping because UnescapeDataString does not treat
                // '+' as a space, so "a+b%21" decodes to "a b!". If unescaping throws, the raw
                // text is kept.
                try { k = Uri.UnescapeDataString(k.Replace('+', ' ')); } catch { }
                try { v = Uri.UnescapeDataString(v.Replace('+', ' ')); } catch { }
                d[k] = v;
            }
            return d;
        }

        private static string Get(Dictionary<string, string> d, string k)
        {
            string v;
            // A missing key gives "" so callers can compare or parse without a null check.
            if (!d.TryGetValue(k, out v)) { return ""; }
            return v;
        }

        private static string Json(WebResult r)
        {
            // Ok true, Msg "done" and an empty Html give {"ok":true,"msg":"done"}; the html field
            // appears only when Html is non-empty.
            return "{\"ok\":" + (r.Ok ? "true" : "false") + ",\"msg\":\"" + Js(r.Msg) + "\""
                + (r.Html.Length > 0 ? ",\"html\":\"" + JsNl(r.Html) + "\"" : "") + "}";
        }

        // JSON 字符串转义：引号/反斜杠/控制字符都得转，不然一条说明里有引号就把 JSON 整个弄坏了
        internal static string JsNl(string t)
        {
            // 整段 HTML 转义：换行保留为 \n，\r 去掉。
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                // Given <p>"x"</p> followed by CR LF, the output is <p>\"x\"</p>\n. Other control
                // characters below 32 are dropped.
                if (ch == '"' || ch == '\\') { sb.Append('\\').Append(ch); }
                else if (ch == '\r') { }
                else if (ch == '\n') { sb.Append("\\n"); }
                else if (ch == '\t') { sb.Append("\\t"); }
                else if (ch >= 32) { sb.Append(ch); }
            }
            return sb.ToString();
        }

        private static string Js(string t)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                // A message stays on one line: "a\r\nb" becomes "a  b" with two spaces, and tabs
                // and other control characters are dropped.
                if (ch == '"' || ch == '\\') { sb.Append('\\').Append(ch); }
                else if (ch == '\r' || ch == '\n') { sb.Append(' '); }
                else if (ch >= 32) { sb.Append(ch); }
            }
            return sb.ToString();
        }

        private static void SendRedirect(TcpClient c, string loc)
        {
            // Location is the relative path as given, and the empty body is declared with
            // Content-Length 0.
            string head = "HTTP/1.1 302 Found\r\nLocation: " + loc
                + "\r\nContent-Length: 0\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            byte[] hb = Encoding.ASCII.GetBytes(head);
            NetworkStream st = c.GetStream();
            st.Write(hb, 0, hb.Length);
            st.Flush();
        }

        private static void SendText(TcpClient c, string status, string ct, string body)
        {
            // Content-Length counts UTF-8 bytes, not characters: two Chinese characters take 6
            // bytes.
            byte[] bb = Encoding.UTF8.GetBytes(body);
            string head = "HTTP/1.1 " + status + "\r\nContent-Type: " + ct
                + "\r\nContent-Length: " + bb.Length
                + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
            NetworkStream st = c.GetStream();
            byte[] hb = Encoding.ASCII.GetBytes(head);
            st.Write(hb, 0, hb.Length);
            // 正文按 64KB 分块写出。
            int off = 0;
            int chunkSz = 65536;
            while (off < bb.Length)
            {
                int n = Math.Min(chunkSz, bb.Length - off);
                st.Write(bb, off, n);
                off += n;
            }
            // Every response header says Connection: close, and the worker in Loop closes the
            // client after Handle returns.
            st.Flush();
        }
    }
}
