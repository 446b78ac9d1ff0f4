// Stand-in for the sign-in and licence server (Firebase Auth REST, its token service, and Firestore REST:
// licence cards, trial requests, error reports). It refuses every request, in the error shape the Firebase
// REST client parses: {"error":{"code":N,"message":"...","status":"..."}}. Listens on 127.0.0.1 only.
// Run: dotnet run --project stubs/LicenseServer [port]   (default 5087), then VELTAVEX_LICENSE_SERVER=http://127.0.0.1:5087
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Veltavex.Stubs
{
    public static class LicenseServer
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5087;
            using var listener = Start(port);
            Console.WriteLine($"Licence server stand-in refusing every request on http://127.0.0.1:{port}/ (Ctrl+C stops).");
            Task.Delay(-1).Wait();
        }

        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    Refuse(context);
                }
            });
            return listener;
        }

        /// <summary>Auth calls get Firebase Auth's error codes; every Firestore call is PERMISSION_DENIED.</summary>
        private static void Refuse(HttpListenerContext context)
        {
            string path = context.Request.Url?.AbsolutePath ?? "";
            (int code, string message, string status) =
                path.EndsWith("accounts:signInWithPassword") ? (400, "INVALID_LOGIN_CREDENTIALS", "INVALID_ARGUMENT") :
                path.EndsWith("accounts:signUp") || path.EndsWith("accounts:sendOobCode") ? (400, "OPERATION_NOT_ALLOWED", "INVALID_ARGUMENT") :
                path.EndsWith("/token") ? (400, "INVALID_REFRESH_TOKEN", "INVALID_ARGUMENT") :
                path.Contains("/documents/") ? (403, "Missing or insufficient permissions.", "PERMISSION_DENIED") :
                (404, "Not found.", "NOT_FOUND");
            var body = Encoding.UTF8.GetBytes($"{{\"error\":{{\"code\":{code},\"message\":\"{message}\",\"status\":\"{status}\"}}}}");
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
