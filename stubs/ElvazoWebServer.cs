// Stand-in for the web side of the ELVAZO server: not the real server, an HttpListener that
// serves the files of one folder the way the client asks for them:
//   /menufile                   <folder>/menufile
//   /menufile?lib=L&usr=U       <folder>/L/menufile (from 4.10)
//   /GetFile?datlib=L&file=F    <folder>/L/F (from 4.10)
//   /Icons/<name>               <folder>/Icons/<name>
// with Last-Modified, 304 on an unchanged If-Modified-Since and 404 for a missing file.
// Start: mono ElvazoWebServer.exe <folder> <port>
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;

namespace ELVAZO.Stubs
{
    public static class ElvazoWebServer
    {
        public static void Main(string[] args)
        {
            Start(args[0], Convert.ToInt32(args[1]));
            Console.WriteLine("ElvazoWebServer: http://localhost:{0}/ aus {1}", args[1], args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string folder, int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            new Thread(() => Serve(listener, folder)) { IsBackground = true }.Start();
            return listener;
        }

        private static void Serve(HttpListener listener, string folder)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    Answer(context.Request, context.Response, folder);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerRequest request, HttpListenerResponse response, string folder)
        {
            string path = request.Url.AbsolutePath;
            string lib = request.QueryString["lib"];
            string file = null;
            if (path == "/menufile")
            {
                file = lib == null ? Path.Combine(folder, "menufile") : Path.Combine(folder, lib, "menufile");
            }
            else if (path == "/GetFile")
            {
                file = Path.Combine(folder, request.QueryString["datlib"], request.QueryString["file"]);
            }
            else if (path.StartsWith("/Icons/"))
            {
                file = Path.Combine(folder, "Icons", HttpUtility.UrlDecode(path.Substring(7)));
            }

            Console.WriteLine("{0} {1}", request.HttpMethod, request.RawUrl);
            if (file == null || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }

            DateTime modified = File.GetLastWriteTimeUtc(file);
            modified = modified.AddTicks(-(modified.Ticks % TimeSpan.TicksPerSecond));
            DateTime since;
            if (DateTime.TryParse(request.Headers["If-Modified-Since"], CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out since) && modified <= since)
            {
                response.StatusCode = 304;
                return;
            }

            byte[] content = File.ReadAllBytes(file);
            response.Headers.Add(HttpResponseHeader.LastModified, modified.ToString("R"));
            response.ContentLength64 = content.Length;
            response.OutputStream.Write(content, 0, content.Length);
        }
    }
}
