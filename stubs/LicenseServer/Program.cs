/*
 * Stand-in for the licence and version server (brivinex.example), which can't be had here.
 * A small HTTP server on 127.0.0.1 that ALWAYS REFUSES: check.php and activate.php answer a JSON
 * refusal, transfer.php refuses every action (status, execute, purchase_link), and version.json
 * is a manifest in UpdateManifestVerifier's shape. Nothing it answers carries a signature, so the
 * client's checks refuse all of it and no licence ever passes. It logs each request it gets.
 * Start: mono stubs/LicenseServer/bin/Debug/MelleRix.LicenseServer.exe PORT
 * Point the client at it: MELLERIX_LICENSE_SERVER=http://127.0.0.1:PORT
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MelleRix.LicenseServer
{
    public sealed class RefusingLicenseServer
    {
        private readonly List<string> _requests = new List<string>();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        private HttpListener? _listener;

        /// <summary>Base URL to put in MELLERIX_LICENSE_SERVER, e.g. http://127.0.0.1:8931.</summary>
        public string Url { get; private set; } = "";

        /// <summary>Each request as "METHOD /path" plus " action=…" for transfer.php.</summary>
        public IList<string> Requests { get { lock (_requests) return _requests.ToArray(); } }

        public void Start(int port)
        {
            Url = "http://127.0.0.1:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            var thread = new Thread(Serve) { IsBackground = true, Name = "LicenseServer" };
            thread.Start(_listener);
        }

        public void Stop()
        {
            HttpListener? listener = _listener;
            _listener = null;
            if (listener != null) listener.Close();
        }

        private void Serve(object state)
        {
            var listener = (HttpListener)state;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { return; } // Stop() closes the listener.
                try { Answer(context); }
                catch (Exception ex) { Console.Error.WriteLine("LicenseServer: " + ex.Message); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            Dictionary<string, object> body = ReadBody(request);
            string action = Field(body, "action");
            string line = request.HttpMethod + " " + path + (path.EndsWith("/transfer.php") ? " action=" + action : "");
            lock (_requests) _requests.Add(line);
            Console.WriteLine(line);

            int code = 200;
            Dictionary<string, object> reply;
            switch (request.HttpMethod + " " + path)
            {
                case "POST /api/license/check.php":
                case "POST /api/license/activate.php":
                    reply = LicenceRefusal(body);
                    break;
                case "POST /api/license/transfer.php":
                    reply = TransferRefusal(body, action);
                    if (reply == null) { code = 400; reply = Refusal("BAD_REQUEST", "Unknown action."); }
                    break;
                case "GET /version.json":
                    reply = UnsignedManifest();
                    break;
                default:
                    code = 404;
                    reply = Refusal("NOT_FOUND", "No such endpoint.");
                    break;
            }
            // No reply carries rsa_signature or update_signature.
            byte[] bytes = Encoding.UTF8.GetBytes(_serializer.Serialize(reply));
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static Dictionary<string, object> LicenceRefusal(Dictionary<string, object> body)
        {
            // No key: NO_LICENSE; any key: KEY_INVALID. Never a granting status.
            return string.IsNullOrWhiteSpace(Field(body, "license_key"))
                ? Refusal("NO_LICENSE", "No licence key was sent.")
                : Refusal("KEY_INVALID", "This stand-in server refuses every licence key.");
        }

        private static Dictionary<string, object>? TransferRefusal(Dictionary<string, object> body, string action)
        {
            Dictionary<string, object> reply;
            switch (action)
            {
                case "status":
                case "execute":
                    reply = Refusal("TRANSFER_REFUSED", "This stand-in server refuses device transfers.");
                    reply["transfer_code"] = "KEY_INVALID";
                    reply["credits_known"] = 0;
                    reply["credits_remaining"] = 0;
                    reply["can_buy"] = 0;
                    break;
                case "purchase_link":
                    reply = Refusal("TRANSFER_REFUSED", "This stand-in server gives no purchase link.");
                    break;
                default:
                    return null;
            }
            // Echo what the client correlates on; still unsigned.
            reply["hwid"] = Field(body, "hwid");
            if (body.ContainsKey("request_id")) reply["request_id"] = Field(body, "request_id");
            return reply;
        }

        private static Dictionary<string, object> UnsignedManifest()
        {
            // The fields UpdateManifestVerifier reads, without update_signature. The package
            // address is on the one host the verifier and the updater accept (brivinex.com), so
            // the manifest is refused for its missing signature alone.
            return new Dictionary<string, object>
            {
                { "manifest_version", "1" },
                { "version", "2.0.1" },
                { "update_url", "https://brivinex.com/downloads/V-Format.zip" },
                { "sha256", new string('0', 64) },
                { "message", "Unsigned manifest from the stand-in server." }
            };
        }

        private static Dictionary<string, object> Refusal(string status, string message)
        {
            return new Dictionary<string, object> { { "status", status }, { "message", message } };
        }

        private Dictionary<string, object> ReadBody(HttpListenerRequest request)
        {
            if (!request.HasEntityBody) return new Dictionary<string, object>();
            try
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    return _serializer.Deserialize<Dictionary<string, object>>(reader.ReadToEnd())
                        ?? new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }

        private static string Field(Dictionary<string, object> body, string key)
        {
            return body.ContainsKey(key) && body[key] != null ? body[key].ToString() : "";
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: mono MelleRix.LicenseServer.exe PORT");
                return 2;
            }
            var server = new RefusingLicenseServer();
            server.Start(port);
            Console.WriteLine("Refusing licence server (stand-in) on " + server.Url + "; Ctrl+C stops it.");
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
            stopped.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
