/*
 * Sends test requests to the running host and to the service with one shared client. That client
 * follows no redirects and keeps no cookies, so tests see the raw 302 responses and Set-Cookie
 * headers. Challenge and Approve build on Send, Location and Match: the first turns a page request
 * into a verification address, the second turns a request token into a response token.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AlvoNex.Tests
{
    /// <summary>
    /// Requests to the started host (stubs/host.sh) as a browser sends them: Basic sign-in, no
    /// automatic redirects, cookies passed by hand.
    /// </summary>
    static class Site
    {
        public const string SiteUrl = "https://localhost:8443";
        public const string Owa = SiteUrl + "/owa";
        public const string ApiHost = "localhost:8444";
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public static readonly JObject Service = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "service.json")));
        /// <summary>
        /// Because UseCookies is off, cookies travel only through Send's cookie argument.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        public static Task<HttpResponseMessage> Send(HttpMethod method, string url, string user = null, string cookie = null, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, url) { Content = content };
            if (user != null)
            {
                // For "CORP\alice" the header carries the Base64 of "CORP\alice:x", so every user
                // signs in with the same fixed password.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":x")));
            }
            if (cookie != null)
            {
                request.Headers.Add("Cookie", cookie);
            }
            return client.SendAsync(request);
        }

        public static Task<HttpResponseMessage> Get(string url, string user = null, string cookie = null)
        {
            return Send(HttpMethod.Get, url, user, cookie);
        }

        public static string Location(HttpResponseMessage response)
        {
            return response.Headers.Location?.OriginalString;
        }

        public static string SessionCookie(HttpResponseMessage response)
        {
            return response.Headers.TryGetValues("Set-Cookie", out var cookies)
                ? cookies.FirstOrDefault(cookie => cookie.StartsWith("ALVONEX_SESSION="))
                : null;
        }

        /// <summary>Asks for a page as the user and returns the verification address it is sent to.</summary>
        public static async Task<string> Challenge(string user, string page = "/")
        {
            var location = Location(await Get(Owa + page, user));
            return location != null && location.StartsWith("/owa/alvonex?session=") ? SiteUrl + location : null;
        }

        /// <summary>The module's event log, as Mono writes it under MONO_EVENTLOG_TYPE.</summary>
        public static string Log()
        {
            return string.Join("\n", Directory.GetFiles(Path.Combine(Root, ".run", "eventlog", "AlvoNex"), "*.log").Select(File.ReadAllText));
        }

        public static string Match(string text, string pattern)
        {
            var match = Regex.Match(text, pattern);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>Approves the request token in the service's frame and returns the response token.</summary>
        public static async Task<string> Approve(string requestToken)
        {
            var form = new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("requestToken", requestToken) });
            var response = await Send(HttpMethod.Post, $"https://{ApiHost}/iframe/u/{Service["applicationId"]}/approve", content: form);
            // The frame page embeds its message as compact JSON, so the token is read from the
            // first "responseToken":"..." pair. The result is null when the frame rejected the
            // request token.
            return Match(await response.Content.ReadAsStringAsync(), "\"responseToken\":\"([^\"]+)\"");
        }

        private static string FindRoot(string directory)
        {
            // Climbs one parent at a time and trims the trailing separator first, so
            // GetDirectoryName moves up a level instead of only dropping the slash. If no ancestor
            // holds the file, the climb ends in an exception.
            return File.Exists(Path.Combine(directory, "stubs", "service.json")) ? directory : FindRoot(Path.GetDirectoryName(directory.TrimEnd('/', '\\')));
        }
    }
}
