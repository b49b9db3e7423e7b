// Stands in for the terms web service that the plug-ins call, which can't be had here; it is not
// that service. It listens on http://127.0.0.1:<port>/ only.
// Usage: mono TermsService.exe <port> <user name> <password> <documents folder> <acceptance file>
//   GET /policy/<name>     Basic auth; {"PolicyURL": "<prefix>documents/<name>"} when that file is
//                          in the documents folder, 404 when it isn't, 401 on missing or wrong
//                          credentials
//   GET /documents/<name>  that file's bytes
//   POST /acceptance       Basic auth; appends the JSON record as one line to the acceptance file
//                          and answers "Received Successfully."; 401 on missing or wrong
//                          credentials, 400 when the body is not JSON
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace TermsService
{
    public sealed class Service : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string expectedAuthorization;
        readonly string documents;
        readonly string acceptanceFile;

        public Service(int port, string userName, string password, string documents, string acceptanceFile)
        {
            Prefix = "http://127.0.0.1:" + port + "/";
            expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
            this.documents = documents;
            this.acceptanceFile = acceptanceFile;
            listener.Prefixes.Add(Prefix);
        }

        public string Prefix { get; }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return;
                }
                using (HttpListenerResponse response = context.Response)
                {
                    Handle(context.Request, response);
                }
            }
        }

        void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string document = Path.Combine(documents, path.Substring(path.LastIndexOf('/') + 1));
            if (request.HttpMethod == "GET" && path.StartsWith("/policy/"))
            {
                if (request.Headers["Authorization"] != expectedAuthorization)
                    response.StatusCode = 401;
                else if (!File.Exists(document))
                    response.StatusCode = 404;
                else
                    Write(response, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { PolicyURL = Prefix + "documents/" + Path.GetFileName(document) })));
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/documents/") && File.Exists(document))
            {
                Write(response, File.ReadAllBytes(document));
            }
            else if (request.HttpMethod == "POST" && path == "/acceptance")
            {
                if (request.Headers["Authorization"] != expectedAuthorization)
                {
                    response.StatusCode = 401;
                    return;
                }
                JObject record;
                try
                {
                    record = JObject.Parse(new StreamReader(request.InputStream, request.ContentEncoding).ReadToEnd());
                }
                catch (JsonReaderException)
                {
                    response.StatusCode = 400;
                    return;
                }
                File.AppendAllText(acceptanceFile, record.ToString(Formatting.None) + Environment.NewLine);
                Write(response, Encoding.UTF8.GetBytes("Received Successfully."));
            }
            else
            {
                response.StatusCode = 404;
            }
        }

        static void Write(HttpListenerResponse response, byte[] body)
        {
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("Usage: TermsService.exe <port> <user name> <password> <documents folder> <acceptance file>");
                return 2;
            }
            using (var service = new Service(int.Parse(args[0]), args[1], args[2], args[3], args[4]))
            {
                service.Start();
                Console.WriteLine("Terms service stand-in listening on " + service.Prefix);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
