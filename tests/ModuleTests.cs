/*
 * Drives the module through the host with Basic sign-in. It checks which requests are sent to
 * verification and which pass, how sign-out and auth.owa treat the session cookie, and what
 * reaches the event log.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace AlvoNex.Tests
{
    /// <summary>
    /// The module in the host stand-in, for the users of stubs/directory.txt, users.txt and
    /// groups.txt.
    /// </summary>
    public class ModuleTests
    {
        [Fact]
        public async Task ListedUsersAndGroupMembersAreChallenged()
        {
            // Challenge gives non-null only when the response redirects to /owa/alvonex?session=.
            Assert.NotNull(await Site.Challenge("CORP\\alice"));
            Assert.NotNull(await Site.Challenge("CORP\\bob", "/Default.aspx"));
            // A domain the directory can't answer for challenges rather than lets through.
            Assert.NotNull(await Site.Challenge("OTHER\\carol"));
        }

        [Fact]
        public async Task OthersReachThePageUnchanged()
        {
            // Each pair must reach its page without a redirect: an unlisted user, an anonymous
            // request, the sign-in page and a static file for a listed user, and the sm_-prefixed
            // account.
            foreach (var (user, page) in new[] {
                ("CORP\\carol", "/"),
                (null, "/"),
                ("CORP\\alice", "/auth/logon.aspx"),
                ("CORP\\alice", "/favicon.ico"),
                ("CORP\\sm_0123456789abcdef0", "/") })
            {
                var response = await Site.Get(Site.Owa + page, user);
                // Only 302 Found counts as a redirect here, and a failure message names where the
                // request was sent.
                Assert.True(response.StatusCode != HttpStatusCode.Found, $"{user} {page} was redirected to {Site.Location(response)}");
            }
        }

        [Fact]
        public async Task SignOutExpiresTheSessionCookie()
        {
            var logoff = await Site.Get(Site.Owa + "/logoff.owa", "CORP\\alice");
            var postAuth = await Site.Send(HttpMethod.Post, Site.Owa + "/auth.owa", "CORP\\alice", content: new StringContent(""));
            var getAuth = await Site.Get(Site.Owa + "/auth.owa", "CORP\\alice");

            // Logoff and a POST to auth.owa must both expire ALVONEX_SESSION, while a GET to
            // auth.owa must set no such cookie.
            Assert.Contains("expires=", Site.SessionCookie(logoff));
            Assert.Contains("expires=", Site.SessionCookie(postAuth));
            Assert.Null(Site.SessionCookie(getAuth));
        }

        [Fact]
        public async Task TheLogHoldsTheModulesMessages()
        {
            await Site.Challenge("CORP\\alice");
            var log = Site.Log();

            Assert.Contains("Source: AlvoNex OWA Connector", log);
            Assert.Contains("Loaded challenge users list", log);
        }
    }
}
