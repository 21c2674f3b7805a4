// Stand-in for the update server that Emergency.cs calls at http://updates.example/..., which
// cannot be had here. It does that server's work for real; the program reaches it through
// http_proxy=http://127.0.0.1:PORT, so the program's URLs stay as they are.
//
//   mono UpdateServer.exe PORT FOLDER
//
// PUT .../upload.php checks that Content-CRC is the CRC-32 of the body (8 lower-case hex digits):
// then it stores the body as FOLDER/uploads/<Snr>/<TimeStamp>/<Part>.sync, the request's headers
// beside it as <Part>.txt, and answers 201 Created; else 400 and nothing is stored.
// GET .../update.php answers FOLDER/updates/<Snr>.sync (an encrypted zip) with 200, or 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Prisatro.Tools;

namespace UpdateServer
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;

        public Server(int port, string folder)
        {
            this.folder = folder;
            // Any host: requests come through the proxy setting, naming the program's host.
            listener.Prefixes.Add("http://+:" + port + "/");
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("Update server on port {0}, folder {1}", args[0], Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Thread serving = new Thread(Serve);
            serving.IsBackground = true;
            serving.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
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
                HttpListenerRequest request = context.Request;
                Handle(request, context.Response);
                Console.WriteLine("{0} {1} Snr={2} Part={3}: {4}", request.HttpMethod, request.Url, request.Headers["Snr"], request.Headers["Part"], context.Response.StatusCode);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Header values become file names only, so everything stays under the folder.
        /// </summary>
        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string snr = Path.GetFileName(request.Headers["Snr"] ?? "");
            if (request.HttpMethod == "PUT" && request.Url.AbsolutePath.EndsWith("/upload.php"))
            {
                MemoryStream body = new MemoryStream();
                request.InputStream.CopyTo(body);
                body.Position = 0;
                if (CRC32.Default.GetFromStream(body).ToString("x8") != request.Headers["Content-CRC"])
                {
                    response.StatusCode = 400;
                    return;
                }
                string upload = Path.Combine(folder, "uploads", snr, Path.GetFileName(request.Headers["TimeStamp"]));
                string part = Path.Combine(upload, Path.GetFileName(request.Headers["Part"]));
                Directory.CreateDirectory(upload);
                File.WriteAllBytes(part + ".sync", body.ToArray());
                File.WriteAllLines(part + ".txt", request.Headers.AllKeys.Select(k => k + ": " + request.Headers[k]).ToArray());
                response.StatusCode = 201;
                return;
            }
            string update = Path.Combine(folder, "updates", snr + ".sync");
            if (request.HttpMethod == "GET" && request.Url.AbsolutePath.EndsWith("/update.php") && File.Exists(update))
            {
                byte[] content = File.ReadAllBytes(update);
                response.ContentLength64 = content.Length;
                response.OutputStream.Write(content, 0, content.Length);
                return;
            }
            response.StatusCode = 404;
        }
    }
}
