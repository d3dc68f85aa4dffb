/*
 * Drives the verification flow as a browser would, through the Site helper. A user is challenged,
 * the page is fetched, its request token is approved for a response token, and that token is
 * posted back as a form field. The tests expect a correct reply to return to the original path
 * with a secure HttpOnly cookie, and bad replies to land on /owa with none.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace AlvoNex.Tests
{
    /// <summary>
    /// The verification page, the service's frame and the signed reply, as a browser runs them.
    /// </summary>
    public class VerificationTests
    {
        /// <summary>
        /// Wraps the response token as the single form field the verification reply posts.
        /// </summary>
        private static FormUrlEncodedContent Reply(string responseToken)
        {
            return new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("AlvoNexResponseToken", responseToken) });
        }

        /// <summary>
        /// Captures the request token between single quotes in the page's script.
        /// </summary>
        private const string RequestTokenPattern = "var requestToken = '([^']+)'";

        /// <summary>
        /// Awaits twice: once for the response, once for its HTML body.
        /// </summary>
        private static async Task<string> Page(string user, string verificationUrl)
        {
            return await (await Site.Get(verificationUrl, user)).Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task ApprovedUserGetsASessionAndPasses()
        {
            var verificationUrl = await Site.Challenge("CORP\\alice", "/Default.aspx?folder=inbox");
            var page = await Page("CORP\\alice", verificationUrl);
            Assert.Contains($"var frameUrl = 'https://{Site.ApiHost}/iframe/u/{Site.Service["applicationId"]}?", page);
            var responseToken = await Site.Approve(Site.Match(page, RequestTokenPattern));

            var reply = await Site.Send(HttpMethod.Post, verificationUrl, "CORP\\alice", content: Reply(responseToken));
            var cookie = Site.SessionCookie(reply);

            Assert.Equal(Site.Owa + "/Default.aspx?folder=inbox", Site.Location(reply));
            Assert.Contains("secure", cookie);
            Assert.Contains("HttpOnly", cookie);
            // Keeps only the name=value pair so it can be resent as a request cookie.
            cookie = cookie.Split(';')[0];
            // No Location means the request was served rather than redirected to verification.
            Assert.Null(Site.Location(await Site.Get(Site.Owa + "/", "CORP\\alice", cookie)));
            // With a session, the verification URL sends the user on to /owa.
            Assert.Equal("/owa", Site.Location(await Site.Get(verificationUrl, "CORP\\alice", cookie)));
            // The cookie is alice's: bob is still challenged.
            Assert.NotNull(await Site.Challenge("CORP\\bob"));
            Assert.StartsWith("/owa/alvonex?session=", Site.Location(await Site.Get(Site.Owa + "/", "CORP\\bob", cookie)));
        }

        [Fact]
        public async Task AnApplicationAtTheSiteRootShowsTheVerificationPage()
        {
            var location = Site.Location(await Site.Get(Site.SiteUrl + "/", "CORP\\alice"));

            Assert.StartsWith("/alvonex?session=", location);
            Assert.Matches(RequestTokenPattern, await Page("CORP\\alice", Site.SiteUrl + location));
        }

        [Fact]
        public async Task BadRepliesGoToTheRootWithoutASession()
        {
            var verificationUrl = await Site.Challenge("CORP\\alice");
            var otherChallenge = await Site.Challenge("CORP\\alice");
            // Genuine token, but approved for another challenge's nonce.
            var otherNonceToken = await Site.Approve(Site.Match(await Page("CORP\\alice", otherChallenge), RequestTokenPattern));

            // Wrong-challenge token, unparseable text, and a form with no token field.
            foreach (var content in new HttpContent[] { Reply(otherNonceToken), Reply("garbage"), new FormUrlEncodedContent(new KeyValuePair<string, string>[0]) })
            {
                var reply = await Site.Send(HttpMethod.Post, verificationUrl, "CORP\\alice", content: content);
                Assert.Equal("/owa", Site.Location(reply));
                Assert.Null(Site.SessionCookie(reply));
            }
            // An unknown session id is also sent to /owa.
            Assert.Equal("/owa", Site.Location(await Site.Get(Site.Owa + "/alvonex?session=bad", "CORP\\alice")));
            Assert.Contains("Unexpected response token", Site.Log());
        }
    }
}
