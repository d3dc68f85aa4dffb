/*
 * Adds a second verification step in front of an ASP.NET application for users whom the host
 * application has already identified. Unless IsResourceLogout or IsAuthorized decides first, an
 * identified user must hold a valid session cookie. Exceptions are users that ShouldBypassUser
 * lets through by the challenge-list files. Anyone else is redirected to /alvonex with a signed
 * session token that records the user, a fresh nonce and the original URL. There a GET serves a
 * login page embedding an iframe and a signed request token, and a POST accepts a signed response
 * token. If that reply matches the user, application id and nonce, the module sets an
 * authenticated session cookie and redirects back. Registered response transformers capture the
 * response body in a RedirectedStream during post-authorize and rewrite it at end of request.
 * Challenge lists are static state shared by every instance, reloaded under a lock at most once a
 * minute.
 */
using AlvoNex.Iis;
using AlvoNex.IisModuleLib.Tokens;
using AlvoNex.Util.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace AlvoNex
{
    /// <summary>
    /// Base module: a subclass supplies the configuration and decides who the current user is, what
    /// counts as logout and whether a request is authorized outright.
    /// </summary>
    public abstract class AlvoNexIisModule<T> : IHttpModule where T : Configuration
    {
        private static readonly object logLock = new object();
        /// <summary>
        /// Shared by every instance; supplies the random bytes for each challenge nonce.
        /// </summary>
        private static RandomNumberGenerator randomNumberGenerator = new RNGCryptoServiceProvider();
        /// <summary>
        /// 32 random bytes, which Convert.ToBase64String turns into a 44-character nonce string.
        /// </summary>
        private const int NonceSize = 32;
        private const string SessionCookieName = "ALVONEX_SESSION";
        /// <summary>
        /// Query parameter that carries the signed, URL-escaped session token into the /alvonex
        /// endpoint.
        /// </summary>
        private const string SessionQueryParamKey = "session";
        /// <summary>
        /// Name of the form field in which the POST to /alvonex delivers the signed response token.
        /// </summary>
        private const string ResponseTokenKey = "AlvoNexResponseToken";
        /// <summary>
        /// HttpContext.Items key that hands the chosen transformer from post-authorize to
        /// Application_EndRequestTask.
        /// </summary>
        private const string ResponseTransformerItemKey = "ResponseTransformerItemKey";

        /// <summary>
        /// 480 minutes, i.e. 8 hours: the maximum age accepted when extracting session tokens and
        /// the default cookie lifetime.
        /// </summary>
        private const int SessionTokenValidityMins = 480;

        /// <summary>
        /// Created in Init; the session generator is keyed with Conf.SecretKey, while the request
        /// and response generators share the UTF-8 bytes of Conf.ApiKey.
        /// </summary>
        SessionTokenGenerator sessionTokenGenerator;
        RequestTokenGenerator requestTokenGenerator;
        ResponseTokenGenerator responseTokenGenerator;

        /// <summary>
        /// Kept in registration order, which decides which transformer wins when several match.
        /// </summary>
        readonly List<ResponseTransformer> responseTransformers = new List<ResponseTransformer>();

        /// <summary>
        /// Guards every static challenge field below, since requests on different threads read and
        /// reload them.
        /// </summary>
        private static readonly object challengeLock = new object();
        /// <summary>
        /// MinValue makes the first ShouldBypassUser call load both files.
        /// </summary>
        private static DateTime challengeLastUpdated = DateTime.MinValue;
        /// <summary>
        /// Start as true so the first time a file is missing its "does not exist" message is logged
        /// and the set cleared.
        /// </summary>
        private static bool challengeUsersEnabled = true;
        private static bool challengeGroupsEnabled = true;
        /// <summary>
        /// Hold lower-cased names so lookups with user.ToLower() ignore case.
        /// </summary>
        private static SortedSet<string> challengeUsersSet = new SortedSet<string>();
        private static SortedSet<string> challengeGroupsSet = new SortedSet<string>();

        protected AlvoNexIisModule(T configuration)
        {
            this.Conf = configuration;
        }

        protected T Conf { get; }

        public void Dispose()
        {
        }

        /// <summary>
        /// Builds the token generators before registering the handlers, so they exist before any
        /// request reaches PostAuthorizeRequest or Application_EndRequestTask.
        /// </summary>
        public void Init(HttpApplication context)
        {
            var secretKey = Conf.SecretKey;
            sessionTokenGenerator = new SessionTokenGenerator(secretKey);
            requestTokenGenerator = new RequestTokenGenerator(Encoding.UTF8.GetBytes(Conf.ApiKey));
            responseTokenGenerator = new ResponseTokenGenerator(Encoding.UTF8.GetBytes(Conf.ApiKey));

            // EventHandlerTaskAsyncHelper adapts the Task-returning handlers to the Begin/End pair
            // that HttpApplication expects.
            var postAuthorizeTask = new EventHandlerTaskAsyncHelper(PostAuthorizeRequest);
            context.AddOnPostAuthorizeRequestAsync(postAuthorizeTask.BeginEventHandler, postAuthorizeTask.EndEventHandler);
            var endRequestTask = new EventHandlerTaskAsyncHelper(Application_EndRequestTask);
            context.AddOnEndRequestAsync(endRequestTask.BeginEventHandler, endRequestTask.EndEventHandler);
        }

        /// <summary>
        /// Handles the /alvonex endpoint (GET shows the verification page, POST receives the
        /// signed reply). On every other path it decides whether the user must be challenged.
        /// </summary>
        private async Task PostAuthorizeRequest(object sender, EventArgs e)
        {
            var application = (HttpApplication)sender;
            var context = application.Context;

            // Compares the path relative to the application root. The application "/mail" at
            // "/mail/alvonex" yields "/alvonex".
            if (context.Request.Url.AbsolutePath.Substring(context.Request.ApplicationPath.TrimEnd('/').Length).Equals("/alvonex"))
            {
                // when the TCO iframe issues a POST, attempt to authenticate the user
                // if the user is challenged by TCWA, but is already authenticated,
                // redirect back to the application root

                var cookieToken = getSessionTokenFromCookie(context);

                // A user who already has an authenticated session is sent back to the application
                // root instead of being challenged again.
                if (cookieToken != null && cookieToken.Authenticated)
                {
                    context.Response.Redirect(context.Request.ApplicationPath);
                    context.Response.End();
                    return;
                }

                // Null when the query has no session parameter or the token fails extraction or is
                // older than 480 minutes.
                var queryToken = getSessionTokenFromUri(context);

                if (queryToken == null)
                {
                    context.Response.Redirect(context.Request.ApplicationPath);
                    context.Response.End();
                    return;
                }

                // Only an unauthenticated challenge token carrying a nonce and a return URL is
                // accepted here, so an authenticated cookie token pasted into the query is
                // refused.
                if (queryToken.Nonce == null || queryToken.Authenticated || queryToken.RedirectUri == null)
                {
                    context.Response.Redirect(context.Request.ApplicationPath);
                    context.Response.End();
                    return;
                }

                if (new HttpMethod(context.Request.HttpMethod).Equals(HttpMethod.Post))
                {
                    var responseTokenString = context.Request.Form.Get(ResponseTokenKey);

                    try
                    {
                        // The reply must be at most 5 minutes old; a bad or expired token throws
                        // JsonTokenGeneratorException, handled below.
                        var responseToken = responseTokenGenerator.Extract(responseTokenString, DateTime.UtcNow, TimeSpan.FromMinutes(5));

                        // All three must match, binding the reply to this user, this application
                        // and this particular challenge nonce.
                        if (responseToken.Username.Equals(queryToken.Username) &&
                            responseToken.ApplicationId.Equals(Conf.ApplicationId) &&
                            responseToken.Nonce.Equals(queryToken.Nonce))
                        {
                            // Turns the challenge token into a session token: the return URL is
                            // kept aside, the nonce is cleared and Authenticated is set, which
                            // VerifySession later requires.
                            var redirectUri = queryToken.RedirectUri;
                            queryToken.RedirectUri = null;
                            queryToken.Nonce = null;
                            queryToken.Authenticated = true;
                            // Re-signed with the current time, so the 480-minute window starts at
                            // successful verification.
                            var sessionTokenString = sessionTokenGenerator.Generate(queryToken, DateTime.UtcNow);

                            var sessionCookie = new HttpCookie(SessionCookieName, sessionTokenString)
                            {
                                Secure = true,
                                HttpOnly = true
                            };
                            // An override may return null, in which case no expiry is set and the
                            // cookie lasts only for the browser session.
                            var expiry = GetSessionCookieExpirationDateTime();
                            if (expiry != null)
                            {
                                sessionCookie.Expires = expiry.Value;
                            }
                            context.Response.SetCookie(sessionCookie);

                            Log($"Successfully authenticated user {queryToken.Username}, redirecting to {redirectUri}");

                            context.Response.Redirect(redirectUri);
                            return;
                        }
                        else
                        {
                            Log("Unexpected response token, redirecting to application root", EventLogEntryType.Warning);
                            context.Response.Redirect(context.Request.ApplicationPath);
                            context.Response.End();
                        }
                    }
                    catch (JsonTokenGeneratorException ex)
                    {
                        Log($"Unexpected response token ({ex}), redirecting to application root", EventLogEntryType.Warning);
                        context.Response.Redirect(context.Request.ApplicationPath);
                        context.Response.End();
                    }
                }
                else if (new HttpMethod(context.Request.HttpMethod).Equals(HttpMethod.Get))
                {
                    Log($"Displaying AlvoNex login page for {queryToken.Username}");

                    // Carries the same nonce as the challenge token, so the eventual response
                    // token can be matched to it in the POST branch.
                    var requestToken = new RequestToken
                    {
                        Nonce = queryToken.Nonce,
                        Username = queryToken.Username,
                        ApplicationId = Conf.ApplicationId
                    };
                    var requestTokenString = requestTokenGenerator.Generate(requestToken, DateTime.UtcNow);

                    var assemblyName = Assembly.GetExecutingAssembly().GetName();

                    // Fills the placeholders of the embedded iframe template; single quotes in the
                    // substituted configuration values are escaped with a backslash.
                    var iframeSource = getIframeSource()
                        .Replace("{{IFRAME_URL}}", $"https://{Conf.ApiHost}/iframe/u/{Conf.ApplicationId}?source={assemblyName.Name}&version={assemblyName.Version}".Replace("'", "\\'"))
                        .Replace("{{APPLICATION_ID}}", Conf.ApplicationId.Replace("'", "\\'"))
                        .Replace("{{LOGOUT_URL}}", Conf.LogoutPath.Replace("'", "\\'"))
                        .Replace("{{REQUEST_TOKEN}}", requestTokenString);

                    // With no secondary host configured, the secondary placeholder is replaced by
                    // an empty string.
                    if (!string.IsNullOrEmpty(Conf.SecondaryApiHost))
                    {
                        iframeSource = iframeSource.Replace("{{SECONDARY_IFRAME_URL}}", $"https://{Conf.SecondaryApiHost}/iframe/u/{Conf.ApplicationId}?source={assemblyName.Name}&version={assemblyName.Version}".Replace("'", "\\'"));
                    }
                    else
                    {
                        iframeSource = iframeSource.Replace("{{SECONDARY_IFRAME_URL}}", "");
                    }

                    // The login page is read from disk on every GET, and the iframe markup
                    // replaces its HTML comment marker.
                    string alvoNexPage = File.ReadAllText(Conf.LoginFile);
                    context.Response.ContentType = "text/html";
                    context.Response.Write(alvoNexPage.Replace("<!-- ALVONEX_IFRAME -->", iframeSource));
                    context.Response.End();
                }
            }
            else
            {
                // apply response transformers that do not require AlvoNex authentication
                foreach (var transformer in responseTransformers)
                {
                    // Transformers without RequiresAuthorization are set up for every matching
                    // request, before any authorization decision.
                    if (!transformer.Flags.HasFlag(ResponseTransformerFlags.RequiresAuthorization) && transformer.Predicate(context.Request))
                    {
                        SetUpContextForTransformation(context, transformer);
                    }
                }

                // On logout the session cookie is overwritten with one dated a day in the past,
                // and the request itself proceeds without a challenge.
                if (IsResourceLogout(context))
                {
                    context.Response.Cookies.Set(new HttpCookie(SessionCookieName)
                    {
                        Expires = DateTime.UtcNow.AddDays(-1)
                    });
                }
                else
                {
                    // Tri-state: true allows the request, false forces a challenge for an
                    // identified user, and null defers to the bypass and session checks.
                    var authorizeResponse = await IsAuthorized(context);
                    var currentUser = GetCurrentUser(context);
                    // With a null answer, an unidentified user, a user ShouldBypassUser lets
                    // through, or a valid session cookie all pass; e.g. an identified user absent
                    // from both existing lists passes without a cookie.
                    if (authorizeResponse == true || (authorizeResponse == null && ((currentUser == null || ShouldBypassUser(currentUser, this)) || VerifySession(context))))
                    {
                        // apply response transformers that require AlvoNex authentication
                        // but not a valid and known username
                        foreach (var transformer in responseTransformers)
                        {
                            // Only the first matching transformer is set up here; RequiresUsername
                            // excludes requests with no identified user.
                            if (transformer.Flags.HasFlag(ResponseTransformerFlags.RequiresAuthorization) && transformer.Predicate(context.Request) &&
                                (currentUser != null || !transformer.Flags.HasFlag(ResponseTransformerFlags.RequiresUsername)))
                            {
                                SetUpContextForTransformation(context, transformer);
                                break;
                            }
                        }
                    }
                    else if (currentUser != null)
                    {
                        // A fresh nonce per challenge ties the later reply to this specific
                        // redirect.
                        var nonceBytes = new byte[NonceSize];
                        randomNumberGenerator.GetBytes(nonceBytes);
                        var nonce = Convert.ToBase64String(nonceBytes);
                        // Records the user, an unauthenticated state and the full requested URL to
                        // return to after verification.
                        var sessionToken = new SessionToken(currentUser, false, context.Request.Url.AbsoluteUri)
                        {
                            Nonce = nonce
                        };
                        var sessionTokenString = sessionTokenGenerator.Generate(sessionToken, DateTime.UtcNow);

                        // For an application at "/mail" this yields "/mail/alvonex?session=…"; at
                        // "/" TrimEnd leaves "", giving "/alvonex?session=…".
                        context.Response.Redirect($"{context.Request.ApplicationPath.TrimEnd('/')}/alvonex?{SessionQueryParamKey}={Uri.EscapeDataString(sessionTokenString)}");
                        context.Response.End();
                    }
                }
            }
        }

        // Default implementation: return a datetime in the future
        // Can be overridden
        protected virtual DateTime? GetSessionCookieExpirationDateTime()
        {
            // 480 minutes ahead, matching the maximum age enforced when session tokens are
            // extracted.
            return DateTime.UtcNow.AddMinutes(SessionTokenValidityMins);
        }


        /// <summary>
        /// Null means no user is identified; such requests pass without a challenge.
        /// </summary>
        protected abstract string GetCurrentUser(HttpContext context);

        /// <summary>
        /// True when the request is a logout; the session cookie is then expired.
        /// </summary>
        protected abstract bool IsResourceLogout(HttpContext context);

        /// <summary>
        /// true allows, false forces a challenge for an identified user, null falls back to bypass
        /// and session checks.
        /// </summary>
        protected abstract Task<bool?> IsAuthorized(HttpContext context);

        /// <summary>
        /// Order of registration matters: among authorized transformers the first match wins.
        /// </summary>
        protected void AddResponseTransformer(ResponseTransformer responseTransformer)
        {
            responseTransformers.Add(responseTransformer);
        }

        protected void Log(string message)
        {
            Log(message, EventLogEntryType.Information);
        }

        protected void Log(string message, EventLogEntryType type)
        {
            // A new EventLog object is created for each call. It writes to the "AlvoNex" log
            // under the configured source.
            using var eventLog = new EventLog
            {
                Log = "AlvoNex",
                Source = Conf.LogSource
            };
            eventLog.WriteEntry(message, type);
        }

        private async Task Application_PostAuthorizeRequestTask(object source, EventArgs args)
        {
            var context = HttpContext.Current;

            // apply response transformers that do not require AlvoNex authentication
            foreach (var transformer in responseTransformers)
            {
                if (!transformer.Flags.HasFlag(ResponseTransformerFlags.RequiresAuthorization) && transformer.Predicate(context.Request))
                {
                    SetUpContextForTransformation(context, transformer);
                }
            }

            if (IsResourceLogout(context))
            {
                context.Response.Cookies.Set(new HttpCookie(SessionCookieName)
                {
                    Expires = DateTime.UtcNow.AddDays(-1)
                });
            }
            else
            {
                var authorizeResponse = await IsAuthorized(context);
                var currentUser = GetCurrentUser(context);
                if (authorizeResponse == true || (authorizeResponse == null && ((currentUser == null || ShouldBypassUser(currentUser, this)) || VerifySession(context))))
                {
                    // apply response transformers that require AlvoNex authentication
                    // but not a valid and known username
                    foreach (var transformer in responseTransformers)
                    {
                        if (transformer.Flags.HasFlag(ResponseTransformerFlags.RequiresAuthorization) && transformer.Predicate(context.Request) &&
                            (currentUser != null || !transformer.Flags.HasFlag(ResponseTransformerFlags.RequiresUsername)))
                        {
                            SetUpContextForTransformation(context, transformer);
                            break;
                        }
                    }
                }
                else if (currentUser != null)
                {
                    var sessionToken = new SessionToken(currentUser, false, context.Request.Url.AbsoluteUri);
                    var sessionTokenString = sessionTokenGenerator.Generate(sessionToken, DateTime.UtcNow);
                    context.Response.SetCookie(new HttpCookie(SessionCookieName, sessionTokenString)
                    {
                        Secure = true,
                        HttpOnly = true,
                        Expires = DateTime.UtcNow.AddMinutes(SessionTokenValidityMins)
                    });
                    context.Response.Redirect(context.Request.ApplicationPath.TrimEnd('/') + "/alvonex");
                    context.Response.End();
                }
            }
        }

        /// <summary>
        /// Redirects the response body into memory and records the transformer so
        /// Application_EndRequestTask can rewrite the captured HTML.
        /// </summary>
        private void SetUpContextForTransformation(HttpContext context, ResponseTransformer transformer)
        {
            // prevent negotiating compression or caching, machines
            // must read unmodified HTML to know if it has to be transformed
            context.Request.Headers.Remove("Accept-Encoding");
            // Removing the conditional headers stops a 304 reply with no body, so the transformer
            // always sees full content.
            context.Request.Headers.Remove("If-Modified-Since");
            context.Request.Headers.Remove("If-None-Match");

            // Handler output now lands in the RedirectedStream buffer rather than reaching the
            // client; if several transformers match, each call wraps again and the Items entry
            // keeps the last one.
            context.Response.Filter = new RedirectedStream(context.Response.Filter);
            context.Items[ResponseTransformerItemKey] = transformer;

            // Marks the transformed response as not cacheable, so clients keep no copy of it.
            context.Response.CacheControl = "no-cache";
            context.Response.Headers["Pragma"] = "no-cache";
        }

        /// <summary>
        /// Returns the raw session cookie value, or null when the request carries no such cookie.
        /// </summary>
        private string GetCookieValueOrNull(HttpContext context)
        {
            if (context.Request.Cookies.AllKeys.Contains(SessionCookieName))
            {
                var cookie = context.Request.Cookies.Get(SessionCookieName);
                if (cookie != null)
                {
                    return cookie.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs at end of request: if a transformer was recorded, it receives the buffered body
        /// rewound to position zero.
        /// </summary>
        async Task Application_EndRequestTask(object source, EventArgs args)
        {
            var context = HttpContext.Current;

            var item = context.Items[ResponseTransformerItemKey] as ResponseTransformer;
            if (item != null)
            {
                // Assumes the Filter is still the RedirectedStream installed by
                // SetUpContextForTransformation.
                var redirectedStream = (RedirectedStream)context.Response.Filter;
                context.Response.Filter = null;

                await item.Transformer(context, redirectedStream.RewindedStream);
            }
        }

        /// <summary>
        /// True only for an authenticated cookie token under 480 minutes old whose username equals
        /// the current user by ordinal comparison; e.g. "CORP\alice" in the cookie versus
        /// "CORP\Alice" fails.
        /// </summary>
        private bool VerifySession(HttpContext context)
        {
            var currentUser = GetCurrentUser(context);
            if (currentUser == null)
            {
                return false;
            }

            var cookieToken = GetCookieValueOrNull(context);
            if (cookieToken == null)
            {
                return false;
            }

            try
            {
                var session = sessionTokenGenerator.Extract(cookieToken, DateTime.UtcNow, TimeSpan.FromMinutes(SessionTokenValidityMins));
                return session.Username.Equals(currentUser) && session.Authenticated;
            }
            catch (JsonTokenGeneratorException)
            {
                return false;
            }
        }

        /// <summary>
        /// ParseQueryString decodes the percent escapes added by Uri.EscapeDataString when the
        /// challenge redirect was built.
        /// </summary>
        private SessionToken getSessionTokenFromUri(HttpContext context)
        {
            var queryString = HttpUtility.ParseQueryString(context.Request.Url.Query);
            var sessionTokenString = queryString[SessionQueryParamKey];

            if (sessionTokenString == null)
            {
                return null;
            }

            try
            {
                return sessionTokenGenerator.Extract(sessionTokenString, DateTime.UtcNow, TimeSpan.FromMinutes(SessionTokenValidityMins));
            }
            catch (JsonTokenGeneratorException)
            {
                return null;
            }
        }

        /// <summary>
        /// Like GetCookieValueOrNull followed by extraction; any missing, invalid or expired token
        /// yields null.
        /// </summary>
        private SessionToken getSessionTokenFromCookie(HttpContext context)
        {
            string cookieToken = null;
            if (context.Request.Cookies.AllKeys.Contains(SessionCookieName))
            {
                var cookie = context.Request.Cookies.Get(SessionCookieName);
                if (cookie != null)
                {
                    cookieToken = cookie.Value;
                }
            }
            if (cookieToken == null)
            {
                return null;
            }
            try
            {
                return sessionTokenGenerator.Extract(cookieToken, DateTime.UtcNow, TimeSpan.FromMinutes(SessionTokenValidityMins));
            }
            catch (JsonTokenGeneratorException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the iframe template embedded in the assembly as a manifest resource, on each call.
        /// </summary>
        private string getIframeSource()
        {
            using (var stream = GetType().Assembly.GetManifestResourceStream("AlvoNex.Resources.iframe.html"))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns true to skip verification for this user. That happens only when at least one
        /// challenge list is enabled and the user is neither in the users list nor a member of a
        /// listed group.
        /// </summary>
        protected static bool ShouldBypassUser(string user, AlvoNexIisModule<T> instance)
        {
            if (user == null)
            {
                return false;
            }

            // Reloads and lookups, including directory queries, run under this lock, so concurrent
            // requests wait for each other here.
            lock (challengeLock)
            {
                // Duration() takes the absolute difference, so a clock moving backwards also
                // triggers a reload; 61 seconds after the last load reloads, 59 seconds does not.
                if ((DateTime.UtcNow - challengeLastUpdated).Duration() > TimeSpan.FromMinutes(1))
                {
                    var usersChallengeFile = instance.Conf.UsersChallengeFile;
                    var groupsChallengeFile = instance.Conf.GroupsChallengeFile;
                    // Stamped before reading, so a failing read is not retried until the next
                    // minute.
                    challengeLastUpdated = DateTime.UtcNow;

                    if (File.Exists(usersChallengeFile))
                    {
                        try
                        {
                            // Each line is lower-cased and blank lines are dropped; lines are not
                            // trimmed, so surrounding spaces become part of the name.
                            SortedSet<string> shouldChallengeUsers = new SortedSet<string>(
                                File.ReadAllLines(usersChallengeFile)
                                    .Select(line => line.ToLower())
                                    .Where(line => !string.IsNullOrWhiteSpace(line))
                                    .Distinct()
                            );

                            // The set is replaced and logged only when its contents change, so an
                            // unchanged file logs nothing on each reload.
                            if (!shouldChallengeUsers.SetEquals(challengeUsersSet))
                            {
                                challengeUsersSet = shouldChallengeUsers;
                                instance.Log($"Loaded challenge users list. The following users will be challenged with AlvoNex: {string.Join(", ", shouldChallengeUsers.ToList())}");
                            }
                            // If reading throws, the previous set and flag stay in effect.
                            challengeUsersEnabled = true;
                        }
                        catch (Exception e)
                        {
                            instance.Log($"Unable to read {usersChallengeFile} due to exception: {e.Message}", EventLogEntryType.Error);
                        }
                    }
                    else
                    {
                        // The message and clearing happen only on the transition to missing, not
                        // on every reload.
                        if (challengeUsersEnabled)
                        {
                            instance.Log($"Challenge users file {usersChallengeFile} does not exist.");
                            challengeUsersSet.Clear();
                        }
                        challengeUsersEnabled = false;
                    }

                    if (File.Exists(groupsChallengeFile))
                    {
                        try
                        {
                            SortedSet<string> shouldChallengeGroups = new SortedSet<string>(
                                File.ReadAllLines(groupsChallengeFile)
                                    .Select(group => group.ToLower())
                                    .Where(group => !string.IsNullOrWhiteSpace(group))
                                    .Distinct()
                            );

                            if (!shouldChallengeGroups.SetEquals(challengeGroupsSet))
                            {
                                challengeGroupsSet = shouldChallengeGroups;
                                instance.Log($"Loaded challenge groups list. Members of the following groups will be challenged with AlvoNex: {string.Join(", ", shouldChallengeGroups.ToList())}");
                            }
                            challengeGroupsEnabled = true;
                        }
                        catch (Exception e)
                        {
                            instance.Log($"Unable to read {groupsChallengeFile} due to exception: {e.Message}", EventLogEntryType.Error);
                        }
                    }
                    else
                    {
                        if (challengeGroupsEnabled)
                        {
                            instance.Log($"Challenge groups file {groupsChallengeFile} does not exist.");
                            challengeGroupsSet.Clear();
                        }
                        challengeGroupsEnabled = false;
                    }
                }

                // With neither file present, this returns false and every identified user is
                // challenged.
                if (challengeUsersEnabled || challengeGroupsEnabled)
                {
                    // Entries are compared with the whole lower-cased name from GetCurrentUser,
                    // e.g. "corp\alice".
                    if (challengeUsersEnabled && challengeUsersSet.Contains(user.ToLower()))
                    {
                        return false;
                    }

                    if (challengeGroupsEnabled)
                    {
                        // Windows authentication username is of the format DOMAIN\username
                        var usernameParts = user.Split('\\');
                        // A name without a backslash makes usernameParts[1] throw, and the catch
                        // below turns that into a challenge.
                        try
                        {
                            using PrincipalContext ctx = new PrincipalContext(ContextType.Domain, usernameParts[0]);
                            using UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(ctx, usernameParts[1]);
                            foreach (var groupName in challengeGroupsSet)
                            {
                                using GroupPrincipal groupPrincipal = GroupPrincipal.FindByIdentity(ctx, groupName);
                                // Listed groups the directory cannot find are skipped.
                                if (groupPrincipal != null)
                                {
                                    if (userPrincipal.IsMemberOf(groupPrincipal))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any directory failure leads to a challenge rather than a bypass.
                            instance.Log($"Error querying directory for group membership: {e.Message}", EventLogEntryType.Error);
                            return false;
                        }

                    }

                    // Lists are enabled and the user matched none of them, so verification is
                    // skipped.
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
