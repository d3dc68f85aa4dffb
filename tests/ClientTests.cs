/*
 * Checks session creation and polling through the client. The phone's answer goes straight to the
 * /phone endpoint, and the error responses must map to the client's exceptions. The application id
 * and key come from stubs/service.json through Site.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using static AlvoNex.AlvoNexClient;

namespace AlvoNex.Tests
{
    /// <summary>
    /// AlvoNexClient against the service stand-in, as a caller uses it.
    /// </summary>
    public class ClientTests
    {
        private static readonly string ApplicationId = (string)Site.Service["applicationId"];
        private static readonly AlvoNexClient client = new AlvoNexClient(Site.ApiHost, (string)Site.Service["apiKey"]);

        [Fact]
        public async Task UsernameGivesAPendingSessionThatTheUserAnswers()
        {
            // Only a username, with no bypass code or OTP, so the session starts pending.
            var session = await client.CreateSession(ApplicationId, "corp\\alice", null, null);
            Assert.Equal(Session.State.Pending, (await client.GetSession(ApplicationId, session.Id)).CurrentState);

            await Site.Send(HttpMethod.Post, $"https://{Site.ApiHost}/phone/sessions/{session.Id}/approve");

            Assert.Equal(Session.State.Approved, (await client.GetSession(ApplicationId, session.Id)).CurrentState);
        }

        [Fact]
        public async Task ValidBypassCodeOrOtpGivesAnApprovedSession()
        {
            var user = Site.Service["users"]["corp\\bob"];

            // Bob's first bypass code and his first OTP each make the session approved when it is
            // created, so service.json must list at least one of each for him.
            Assert.Equal(Session.State.Approved, (await client.CreateSession(ApplicationId, "corp\\bob", (string)user["bypassCodes"][0], null)).CurrentState);
            Assert.Equal(Session.State.Approved, (await client.CreateSession(ApplicationId, "corp\\bob", null, (string)user["otps"][0])).CurrentState);
        }

        [Fact]
        public async Task ErrorsMapToTheirExceptions()
        {
            await Assert.ThrowsAsync<UnknownUserAlvoNexException>(() => client.CreateSession(ApplicationId, "corp\\nobody", null, null));
            // These codes must be absent from alice's lists in service.json for the errors to
            // occur.
            await Assert.ThrowsAsync<InvalidBypassCodeAlvoNexException>(() => client.CreateSession(ApplicationId, "corp\\alice", "000000000", null));
            await Assert.ThrowsAsync<InvalidOtpAlvoNexException>(() => client.CreateSession(ApplicationId, "corp\\alice", null, "000000"));
            await Assert.ThrowsAsync<AlvoNexException>(() => client.GetSession(ApplicationId, "unknown"));
        }
    }
}
