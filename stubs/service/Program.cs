// Stand-in for the AlvoNex service: the verification frame and the approval API, served over HTTP
// on this machine behind nginx's TLS, with the application id, API key and users from
// stubs/service.json. The frame's Approve and Deny, and the /phone requests, play the user's
// phone. "configure" is the start's configuration step: it writes the registry values that
// ConfigurationFactory reads and fills the connector folder.
//   AlvoNexService.exe <service.json> configure <API host> [<secondary API host>]
//   AlvoNexService.exe <service.json> serve <listener prefix>
using AlvoNex.Iis.OwaModule;
using AlvoNex.IisModuleLib.Tokens;
using AlvoNex.Util.Security;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace AlvoNexService
{
    class ServiceData
    {
        public string ApplicationId { get; set; }
        public string ApiKey { get; set; }
        public Dictionary<string, ServiceUser> Users { get; set; }
    }

    class ServiceUser
    {
        public List<string> BypassCodes { get; set; }
        public List<string> Otps { get; set; }
    }

    static class Program
    {
        private const string RegistryRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\Lannomex\AlvoNex OWA Connector";

        private static ServiceData data;
        private static RequestTokenGenerator requestTokens;
        private static ResponseTokenGenerator responseTokens;
        private static readonly Dictionary<string, string> sessions = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            data = JsonConvert.DeserializeObject<ServiceData>(File.ReadAllText(args[0]));
            if (args[1] == "configure")
            {
                Configure(Path.GetDirectoryName(Path.GetFullPath(args[0])), args[2], args.Length > 3 ? args[3] : "");
                return;
            }

            requestTokens = new RequestTokenGenerator(Encoding.UTF8.GetBytes(data.ApiKey));
            responseTokens = new ResponseTokenGenerator(Encoding.UTF8.GetBytes(data.ApiKey));
            var listener = new HttpListener();
            listener.Prefixes.Add(args[2]);
            listener.Start();
            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        static void Configure(string stubs, string apiHost, string secondaryApiHost)
        {
            var secret = new byte[32];
            new RNGCryptoServiceProvider().GetBytes(secret);
            Registry.SetValue(RegistryRoot, "API Host", apiHost);
            Registry.SetValue(RegistryRoot, "Secondary API Host", secondaryApiHost);
            Registry.SetValue(RegistryRoot, "Application ID", data.ApplicationId);
            Registry.SetValue(RegistryRoot, "Application API Key", Protect(Encoding.UTF8.GetBytes(data.ApiKey)));
            Registry.SetValue(RegistryRoot, "Secret", Protect(secret));

            // The module's own settings name the connector folder's files.
            var conf = ConfigurationFactory.Make();
            Copy(Path.Combine(stubs, "..", "src", "alvonex.html"), conf.LoginFile);
            Copy(Path.Combine(stubs, "users.txt"), conf.UsersChallengeFile);
            Copy(Path.Combine(stubs, "groups.txt"), conf.GroupsChallengeFile);
        }

        static string Protect(byte[] value)
        {
            return Convert.ToBase64String(ProtectedData.Protect(value, null, DataProtectionScope.LocalMachine));
        }

        static void Copy(string source, string windowsPath)
        {
            var target = windowsPath.Replace('\\', '/');
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
        }

        static void Handle(HttpListenerContext context)
        {
            try
            {
                var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                if (path.Length >= 3 && path[0] == "iframe" && path[1] == "u")
                {
                    Frame(context, path);
                }
                else if (path.Length >= 4 && path[0] == "api" && path[1] == "applications" && path[3] == "sessions")
                {
                    Api(context, path);
                }
                else if (path.Length == 4 && path[0] == "phone" && path[1] == "sessions" && context.Request.HttpMethod == "POST")
                {
                    Answer(context, path[2], path[3]);
                }
                else
                {
                    Send(context, 404, "text/plain", "Not found");
                }
            }
            catch (Exception e)
            {
                Send(context, 500, "text/plain", e.ToString());
            }
        }

        // GET /iframe/u/{applicationId}?requestToken=...: the user with Approve and Deny.
        // POST /iframe/u/{applicationId}/approve|deny with the form field requestToken: the answer,
        // sent to the parent page.
        static void Frame(HttpListenerContext context, string[] path)
        {
            var form = context.Request.HttpMethod == "POST"
                ? HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd())
                : context.Request.QueryString;
            var requestTokenString = form["requestToken"];
            RequestToken requestToken;
            try
            {
                requestToken = requestTokens.Extract(requestTokenString, DateTime.UtcNow, TimeSpan.FromMinutes(5));
            }
            catch (JsonTokenGeneratorException e)
            {
                Send(context, 400, "text/html", $"<p>Invalid request: {HttpUtility.HtmlEncode(e.Message)}</p>");
                return;
            }
            if (path[2] != data.ApplicationId || requestToken.ApplicationId != data.ApplicationId || requestToken.Username == null || !data.Users.ContainsKey(requestToken.Username))
            {
                Send(context, 400, "text/html", "<p>Invalid request: unknown application or user</p>");
                return;
            }

            var message = new JObject { ["applicationId"] = data.ApplicationId };
            string body;
            if (path.Length == 4 && path[3] == "approve" && context.Request.HttpMethod == "POST")
            {
                message["responseToken"] = responseTokens.Generate(new ResponseToken
                {
                    Nonce = requestToken.Nonce,
                    Username = requestToken.Username,
                    ApplicationId = data.ApplicationId
                }, DateTime.UtcNow);
                body = "<p>Approved.</p>";
            }
            else if (path.Length == 4 && path[3] == "deny" && context.Request.HttpMethod == "POST")
            {
                message["denied"] = true;
                body = "<p>Denied.</p>";
            }
            else
            {
                message["ready"] = true;
                var user = HttpUtility.HtmlEncode(requestToken.Username);
                var token = HttpUtility.HtmlAttributeEncode(requestTokenString);
                body = $"<p>Sign-in request for {user}. Approve it? (stands in for the push to the user's phone)</p>" +
                    $"<form method=\"post\" action=\"{data.ApplicationId}/approve\"><input type=\"hidden\" name=\"requestToken\" value=\"{token}\" /><button>Approve</button></form>" +
                    $"<form method=\"post\" action=\"{data.ApplicationId}/deny\"><input type=\"hidden\" name=\"requestToken\" value=\"{token}\" /><button>Deny</button></form>";
            }
            Send(context, 200, "text/html", $"<!DOCTYPE html><html><body>{body}<script>window.parent.postMessage({message.ToString(Formatting.None)}, '*');</script></body></html>");
        }

        // POST api/applications/{applicationId}/sessions and GET .../sessions/{id}, for the
        // application's API key only.
        static void Api(HttpListenerContext context, string[] path)
        {
            if (context.Request.Headers["Authorization"] != $"AlvoNex key=\"{data.ApiKey}\"" || path[2] != data.ApplicationId)
            {
                SendError(context, 401, "api.error.unauthorized", "Unknown application or API key");
                return;
            }

            if (path.Length == 4 && context.Request.HttpMethod == "POST")
            {
                var request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                var username = (string)request["user"]?["username"];
                var bypassCode = (string)request["bypasscode"];
                var otp = (string)request["otp"];
                if (username == null || !data.Users.TryGetValue(username, out var user))
                {
                    SendError(context, 404, "api.error.notfound.domain.user", "User not found");
                }
                else if (bypassCode != null && !user.BypassCodes.Contains(bypassCode))
                {
                    SendError(context, 400, "api.error.bypasscodes.invalid", "Invalid bypass code");
                }
                else if (otp != null && !user.Otps.Contains(otp))
                {
                    SendError(context, 400, "api.error.hardware.token.invalid", "Invalid OTP");
                }
                else
                {
                    var id = Guid.NewGuid().ToString("N");
                    var state = bypassCode != null || otp != null ? "approved" : "pending";
                    lock (sessions)
                    {
                        sessions[id] = state;
                    }
                    SendSession(context, 201, id, state);
                }
                return;
            }

            string found = null;
            lock (sessions)
            {
                if (path.Length == 5 && context.Request.HttpMethod == "GET")
                {
                    sessions.TryGetValue(path[4], out found);
                }
            }
            if (found == null)
            {
                SendError(context, 404, "api.error.notfound.token", "Session not found");
                return;
            }
            SendSession(context, 200, path[4], found);
        }

        // POST /phone/sessions/{id}/approve|deny: the user's answer to a pending session.
        static void Answer(HttpListenerContext context, string id, string answer)
        {
            var state = answer == "approve" ? "approved" : answer == "deny" ? "denied" : null;
            lock (sessions)
            {
                if (state == null || !sessions.ContainsKey(id) || sessions[id] != "pending")
                {
                    Send(context, 404, "text/plain", "No pending session");
                    return;
                }
                sessions[id] = state;
            }
            Send(context, 200, "text/plain", state);
        }

        static void SendSession(HttpListenerContext context, int status, string id, string state)
        {
            Send(context, status, "application/json", new JObject { ["id"] = id, ["state"] = state }.ToString());
        }

        static void SendError(HttpListenerContext context, int status, string code, string message)
        {
            var error = new JObject { ["code"] = code, ["message"] = message };
            Send(context, status, "application/json", new JObject { ["errors"] = new JArray(error) }.ToString());
        }

        static void Send(HttpListenerContext context, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
