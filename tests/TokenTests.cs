/*
 * Checks the token generators directly. A session token must come back with all its fields within
 * the allowed age. Altered, expired, other-key, wrong-kind, empty, non-Base64 and too-short
 * tokens, and claims of the wrong JSON shape, must each raise JsonTokenGeneratorException.
 */
using AlvoNex.IisModuleLib.Tokens;
using AlvoNex.Util.Security;
using System;
using System.Text;
using Xunit;

namespace AlvoNex.Tests
{
    public class TokenTests
    {
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("api key");
        /// <summary>
        /// A fixed UTC instant keeps the age checks off the clock. With MaxAge at five minutes, a
        /// check four minutes later falls inside the limit and one six minutes later falls outside
        /// it.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);

        [Fact]
        public void SessionTokenComesBackWhole()
        {
            var generator = new SessionTokenGenerator(Key);
            var token = generator.Generate(new SessionToken("corp\\alice", false, "https://localhost/owa/") { Nonce = "n1" }, Now);

            var session = generator.Extract(token, Now.AddMinutes(4), MaxAge);

            Assert.Equal("corp\\alice", session.Username);
            Assert.False(session.Authenticated);
            Assert.Equal("https://localhost/owa/", session.RedirectUri);
            Assert.Equal("n1", session.Nonce);
        }

        [Fact]
        public void UntrustedTokensThrow()
        {
            var responses = new ResponseTokenGenerator(Key);
            var token = responses.Generate(new ResponseToken { Nonce = "n1", Username = "corp\\alice", ApplicationId = "app" }, Now);
            var bytes = Convert.FromBase64String(token);
            // Flips one bit 40 bytes from the end. That is 8 bytes before the 32-byte signature,
            // inside the signed JSON, so the signature no longer matches.
            bytes[bytes.Length - 40] ^= 1;
            var altered = Convert.ToBase64String(bytes);
            var requestToken = new RequestTokenGenerator(Key).Generate(new RequestToken { Nonce = "n1" }, Now);
            var otherKeyToken = new ResponseTokenGenerator(Encoding.UTF8.GetBytes("other key")).Generate(new ResponseToken(), Now);

            Assert.Throws<JsonTokenGeneratorException>(() => responses.Extract(altered, Now, MaxAge));
            Assert.Throws<JsonTokenGeneratorException>(() => responses.Extract(token, Now.AddMinutes(6), MaxAge));
            Assert.Throws<JsonTokenGeneratorException>(() => responses.Extract(otherKeyToken, Now, MaxAge));
            // This token uses the same key as the response generator, yet it must still be
            // rejected.
            Assert.Throws<JsonTokenGeneratorException>(() => responses.Extract(requestToken, Now, MaxAge));
            Assert.Throws<JsonTokenGeneratorException>(() => responses.Extract(null, Now, MaxAge));
            // "not a token!" fails Base64 decoding, and "AAAA" decodes to only three bytes, well
            // under the 60-byte minimum.
            Assert.Throws<JsonTokenGeneratorException>(() => responses.Extract("not a token!", Now, MaxAge));
            Assert.Throws<JsonTokenGeneratorException>(() => responses.Extract("AAAA", Now, MaxAge));
        }

        [Fact]
        public void ClaimsThatDoNotReadAsTheTypeThrow()
        {
            var key = Encoding.UTF8.GetBytes("secret");
            var identifier = new byte[] { 0x0A, 0xFF, 0xEB, 0xAA };
            // The key is shared, so rejection cannot come from the signature. The claims here are
            // a bare JSON string, not an object.
            var token = new JsonTokenGenerator<string>(identifier, key).Generate("not a session", Now);

            Assert.Throws<JsonTokenGeneratorException>(() => new SessionTokenGenerator(key).Extract(token, Now, MaxAge));
        }
    }
}
