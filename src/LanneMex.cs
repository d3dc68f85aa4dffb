using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Text.RegularExpressions;
using AlvoNex.Iis.OwaModule;

namespace AlvoNex
{
    /// <summary>
    /// Lets sign-in pages, the site icon and health mailbox users through with true; every other
    /// request gets null, which leaves the decision to the base module.
    /// </summary>
    public class LanneMex : AlvoNexIisModule<Configuration>
    {
        public LanneMex() : base(ConfigurationFactory.Make())
        {
        }

        protected override string GetCurrentUser(HttpContext context)
        {
            if (context.User?.Identity != null && context.User.Identity.IsAuthenticated)
            {
                // Lowercased so later matching ignores case, e.g. "CORP\\Alice" becomes
                // "corp\\alice".
                return context.User.Identity.Name.ToLower();
            }

            return null;
        }

        protected override Task<bool?> IsAuthorized(HttpContext context)
        {
            // Do not evaluate the resource if we are in an auth.owa or favicon.ico context
            if (context.Request.Url.AbsolutePath.StartsWith(this.Conf.AppPath + "/auth"))
            {
                // Assume these can't be a problem
                return Task.FromResult((bool?)true);
            }
            // This is a prefix match, so any path beginning with AppPath + "/favicon.ico" passes
            // unchallenged.
            if (context.Request.Url.AbsolutePath.StartsWith(this.Conf.AppPath + "/favicon.ico"))
            {
                // Never challenge this one
                return Task.FromResult((bool?)true);
            }
            // Reached on every request not matched above, so the directory lookup below can run
            // once per request.
            if (IsHealthMailboxUser(GetCurrentUser(context)))
            {
                return Task.FromResult((bool?)true);
            }
            return Task.FromResult((bool?)null);
        }

        protected override bool IsResourceLogout(HttpContext context)
        {
            // For OWA 2003 and 2007, the logout link is "logoff.aspx".
            // For OWA 2010, the logout link is "logoff.owa".
            // For OWA 2013, the logout link is embedded in the Auth.owa page and triggers a POST to login.owa with a ?Cmd=logout.
            string path = context.Request.Url.AbsolutePath.ToLower();
            // && binds tighter than ||, so only auth.owa requires POST; any logoff.aspx or
            // logoff.owa path counts as sign-out whatever the method.
            return path.Contains("logoff.aspx") || path.Contains("logoff.owa") ||
                path.Contains("auth.owa") && new HttpMethod(context.Request.HttpMethod).Equals(HttpMethod.Post);
        }

        protected override DateTime? GetSessionCookieExpirationDateTime()
        {
            // Not implemented for current versions of OWA
            return null;
        }

        // Private method to determine if this user is the exchange "Health Mailbox"
        private bool IsHealthMailboxUser(string username)
        {
            if (username == null)
            {
                return false;
            }

            // Expects "domain\\name". A name without a backslash, such as a UPN, is never treated
            // as a health mailbox.
            string[] fragments = username.Split('\\');
            if (fragments.Length < 2)
            {
                return false;
            }

            // Needs "sm_" followed by exactly 17 hex digits, e.g. "sm_0123456789abcdef0". Matching
            // runs on the lowercased name, so uppercase hex also matches.
            Regex regex = new Regex("^sm_[0-9abcdef]{17}$");
            if (!regex.IsMatch(fragments[1].ToLower()))
            {
                return false;
            }

            // Reached only when the name fits the pattern. Any directory failure is logged and the
            // method returns false.
            try
            {
                using PrincipalContext pCtx = new PrincipalContext(ContextType.Domain, fragments[0]);
                using UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(pCtx, fragments[1]);
                return userPrincipal != null;
            }
            catch (Exception ee)
            {
                Log($"Error querying directory for status of mailbox user: {ee.Message}", EventLogEntryType.Error);
            }

            return false;
        }
    }
}
