// Stand-in for the KitFlow licence server, which cannot be had here. It listens on 127.0.0.1 on the
// port it is given, reads the client's form (licenseKey, hwid, appVersion) on POST /api/v1/activate,
// /validate and /deactivate, and always refuses: {"ok":false,"code":...,"message":...}.
// Start: LicenseServer.exe PORT. Point the client at it with LicenseClient.BaseUrlOverride.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace LicenseServer
{
    public sealed class LicenseServer : IDisposable
    {
        private static readonly string[] Actions = { "activate", "validate", "deactivate" };
        private readonly HttpListener _listener = new HttpListener();

        public LicenseServer(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        /// <summary>How many requests have been answered.</summary>
        public int Requests { get; private set; }

        public static void Main(string[] args)
        {
            using (new LicenseServer(int.Parse(args[0])))
            {
                Console.WriteLine("Licence server stand-in on 127.0.0.1:" + args[0] + ", refusing every request. Enter stops it.");
                Console.ReadLine();
            }
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.EndGetContext(ar); _listener.BeginGetContext(OnRequest, null); }
            catch (ObjectDisposedException) { return; }
            catch (HttpListenerException) { return; }

            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string action = path.StartsWith("/api/v1/") ? path.Substring("/api/v1/".Length) : "";
            Dictionary<string, string> form;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) form = ParseForm(reader.ReadToEnd());

            int status = 200;
            string code, message;
            if (ctx.Request.HttpMethod != "POST" || Array.IndexOf(Actions, action) < 0) { status = 404; code = "not_found"; message = "Unknown endpoint."; }
            else if (!form.ContainsKey("licenseKey") || form["licenseKey"].Length == 0) { code = "missing_key"; message = "No license key was sent."; }
            else if (!form.ContainsKey("hwid") || form["hwid"].Length == 0) { code = "missing_hwid"; message = "No hardware id was sent."; }
            else { code = "license_not_found"; message = "This server knows no license key, so it cannot " + action + " one."; }

            Requests++;
            byte[] body = Encoding.UTF8.GetBytes("{\"ok\":false,\"code\":\"" + code + "\",\"message\":\"" + message + "\"}");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        private static Dictionary<string, string> ParseForm(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                form[Decode(name)] = eq < 0 ? "" : Decode(pair.Substring(eq + 1));
            }
            return form;
        }

        private static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        public void Dispose() { _listener.Close(); }
    }
}
