/*
 * Wraps an HTTPS JSON API for second-factor login sessions. The constructor builds one HttpClient
 * whose base address, Authorization, Accept and optional User-Agent headers are shared by every
 * request. CreateSession posts a username, with an optional bypass code or one-time password, and
 * expects 201. GetSession fetches an existing session by id and expects 200. Both turn the JSON
 * reply into a Session through SessionJson, and a failed creation is turned by createException
 * into an exception subclass picked from the server's error code.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace AlvoNex
{
    public class AlvoNexClient
    {
        // It takes around 5 seconds to time out so set this fairly long
        // so users can re-try at a DNS or network glitch.
        private const int HttpTimeoutMillis = 10000;
        /// <summary>
        /// Serves as both the Accept header value and the content type of the body CreateSession
        /// sends.
        /// </summary>
        private const string DefaultContentType = "application/vnd.alvonex.v1+json";

        private string apiKey;
        private readonly HttpClient httpClient;
        private readonly JavaScriptSerializer jsSerializer;

        public AlvoNexClient(string host, string apiKey, string userAgent = null)
        {
            this.apiKey = apiKey;
            this.httpClient = new HttpClient(new WinHttpHandler())
            {
                Timeout = TimeSpan.FromMilliseconds(HttpTimeoutMillis),
                BaseAddress = new Uri(string.Format("https://{0}/", host))
            };

            // The header is sent as: Authorization: AlvoNex key="<apiKey>".
            string value = string.Format("key=\"{0}\"", apiKey);
            this.httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("AlvoNex", value);

            // Clearing first leaves the vendor media type as the only accepted type.
            this.httpClient.DefaultRequestHeaders.Accept.Clear();
            this.httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(DefaultContentType));
            // A null userAgent keeps HttpClient's default User-Agent headers; otherwise they are
            // replaced by this string, and Add parses it, so a value that isn't a valid User-Agent
            // throws FormatException here.
            if (userAgent != null)
            {
                this.httpClient.DefaultRequestHeaders.UserAgent.Clear();
                this.httpClient.DefaultRequestHeaders.Add("User-Agent", userAgent);
            }

            this.jsSerializer = new JavaScriptSerializer();
        }

        /// <summary>
        /// Base type for every error this client raises; createException returns one of the
        /// subclasses below when the server's error code is recognised.
        /// </summary>
        public class AlvoNexException : Exception
        {
            public AlvoNexException()
            {
            }

            public AlvoNexException(string message) : base(message)
            {
            }

            public AlvoNexException(string message, Exception inner) : base(message, inner)
            {
            }
        }
        public class UnknownUserAlvoNexException : AlvoNexException
        {
            public UnknownUserAlvoNexException() : base()
            {
            }

            public UnknownUserAlvoNexException(string message) : base(message)
            {
            }
        }
        public class NoTokenAlvoNexException : AlvoNexException
        {
            public NoTokenAlvoNexException() : base()
            {
            }

            public NoTokenAlvoNexException(string message) : base(message)
            {
            }
        }
        public class InvalidBypassCodeAlvoNexException : AlvoNexException
        {
            public InvalidBypassCodeAlvoNexException() : base()
            {
            }

            public InvalidBypassCodeAlvoNexException(string message) : base(message)
            {
            }
        }
        public class InvalidOtpAlvoNexException : AlvoNexException
        {
            public InvalidOtpAlvoNexException() : base()
            {
            }

            public InvalidOtpAlvoNexException(string message) : base(message)
            {
            }
        }

        public class Session
        {
            public enum State
            {
                Unknown, Pending, Approved, Denied
            }
            public State CurrentState;
            public string Id;

            /// <summary>
            /// Matching ignores case, so "Approved" and "APPROVED" both give Approved, and any
            /// unlisted string gives Unknown; the argument must not be null, since ToLower is
            /// called on it.
            /// </summary>
            public static State StateFromString(string state)
            {
                switch (state.ToLower())
                {
                    case "pending":
                        return State.Pending;
                    case "approved":
                        return State.Approved;
                    case "denied":
                        return State.Denied;
                    default:
                        return State.Unknown;
                }
            }

            /// <summary>
            /// Inverse of StateFromString, so each state survives a round trip; Unknown becomes
            /// "unknown", which maps back to Unknown.
            /// </summary>
            public static string StringFromState(State state)
            {
                switch (state)
                {
                    case State.Pending:
                        return "pending";
                    case State.Approved:
                        return "approved";
                    case State.Denied:
                        return "denied";
                    default:
                        return "unknown";
                }
            }
        }
        /// <summary>
        /// Property names are lowercase to match the reply's JSON keys, which JavaScriptSerializer
        /// binds by name.
        /// </summary>
        public class SessionJson
        {
            public string id { get; set; }
            public string state { get; set; }
            public Session ToSession()
            {
                return new Session() { Id = id, CurrentState = Session.StateFromString(state) };
            }
        }


        // POST /applications/{appid}/sessions
        public async Task<Session> CreateSession(string applicationId, string username, string bypassCode, string otp)
        {
            string url = $"api/applications/{applicationId}/sessions";
            Dictionary<string, object> data;
            // A bypass code wins over an OTP: if both are given only "bypasscode" is sent, and
            // with neither the body holds just the user, e.g.
            // {"user":{"username":"u1"},"otp":"123456"} when only otp is set.
            if (bypassCode != null)
            {
                data = new Dictionary<string, object>() {
                    { "user", new Dictionary<string, string>(){ { "username", username } } },
                    { "bypasscode", bypassCode },
                };
            }
            else if (otp != null)
            {
                data = new Dictionary<string, object>() {
                    { "user", new Dictionary<string, string>(){ { "username", username } } },
                    { "otp", otp },
                };
            }
            else
            {
                data = new Dictionary<string, object>() {
                    { "user", new Dictionary<string, string>(){ { "username", username } } },
                };
            }

            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(this.jsSerializer.Serialize(data), Encoding.UTF8, DefaultContentType)
            };

            HttpResponseMessage response = await this.httpClient.SendAsync(request);

            // Only 201 Created counts as success; any other status, 200 included, goes through
            // createException.
            if (response.StatusCode != HttpStatusCode.Created)
            {
                // createException builds and returns the exception without throwing, so it is
                // thrown here, from the caller's frame.
                throw await createException(response);
            }

            string json = await response.Content.ReadAsStringAsync();

            return this.jsSerializer.Deserialize<SessionJson>(json).ToSession();
        }

        // GET /applications/{appid}/sessions/{token}
        public async Task<Session> GetSession(string applicationId, string sessionId)
        {
            string url = $"api/applications/{applicationId}/sessions/{sessionId}";
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            HttpResponseMessage response = await this.httpClient.SendAsync(request);
            // Any status other than 200 throws a plain AlvoNexException with no message, so the
            // error body is not kept.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new AlvoNexException();
            }
            string json = await response.Content.ReadAsStringAsync();
            return this.jsSerializer.Deserialize<SessionJson>(json).ToSession();
        }

        /// <summary>
        /// Expected error body shape is {"errors":[{"code":"...","message":"..."}]}; the
        /// constructor starts with an empty list, so a reply without an "errors" key leaves it
        /// empty rather than null.
        /// </summary>
        private class ErrorsJson
        {
            public List<ErrorJson> errors;

            public ErrorsJson()
            {
                this.errors = new List<ErrorJson>();
            }
            public class ErrorJson
            {
                public string code { get; set; }
                public string message { get; set; }
            }
        }
        private async Task<AlvoNexException> createException(HttpResponseMessage response)
        {
            // The body is read once as a string so the raw text can be put in the fallback
            // exceptions below.
            string responseJson = await response.Content.ReadAsStringAsync();

            try
            {
                // Only the first error is looked at; an empty list makes the index throw, and a
                // body that deserializes to null makes the member access throw, and both land in
                // the catch below.
                var error = this.jsSerializer.Deserialize<ErrorsJson>(responseJson).errors[0];
                // error is null when the first array element is JSON null.
                if (error != null)
                {
                    switch (error.code)
                    {
                        // Each recognised code gets its own subclass, with a message formed as
                        // "code: message", e.g. "api.error.bypasscodes.invalid: " followed by the
                        // server text.
                        case "api.error.notfound.token":
                            return new NoTokenAlvoNexException($"{error.code}: {error.message}");
                        case "api.error.notfound.domain.user":
                            return new UnknownUserAlvoNexException($"{error.code}: {error.message}");
                        case "api.error.bypasscodes.invalid":
                            return new InvalidBypassCodeAlvoNexException($"{error.code}: {error.message}");
                        case "api.error.hardware.token.invalid":
                            return new InvalidOtpAlvoNexException($"{error.code}: {error.message}");
                        default:
                            break;
                    }
                }
                else
                {
                    return new AlvoNexException("empty");
                }
                // Reached for a well-formed error whose code matches no case; the whole raw body
                // becomes the message.
                return new AlvoNexException(responseJson);
            }
            catch (Exception e)
            {
                // Any parse or indexing failure is also returned, not thrown, keeping the raw body
                // as message and the failure as InnerException.
                return new AlvoNexException(responseJson, e);
            }
        }

    }
}
