/*
 * Payload of the signed token that travels in the challenge URL and, once verified, in the session
 * cookie.
 */
using AlvoNex.Util.Security;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace AlvoNex.IisModuleLib.Tokens
{
    class SessionToken
    {
        public SessionToken(string username, bool authenticated, string redirectUri)
        {
            this.Username = username;
            this.Authenticated = authenticated;
            this.RedirectUri = redirectUri;
        }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        /// <summary>
        /// False in challenge tokens; set to true only after a matching response token, and
        /// required by VerifySession.
        /// </summary>
        [JsonProperty(PropertyName = "authenticated")]
        public bool Authenticated { get; set; }

        [JsonProperty(PropertyName = "redirectUri")]
        public string RedirectUri { get; set; }

        /// <summary>
        /// Set only in challenge tokens and cleared once the user is verified.
        /// </summary>
        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }
    }

    class SessionTokenGenerator : JsonTokenGenerator<SessionToken>
    {
        private static readonly byte[] identifier = { 0x0A, 0xFF, 0xEB, 0xAA };

        public SessionTokenGenerator(byte[] key) : base(identifier, key) { }

        public SessionTokenGenerator(byte[] key, RandomNumberGenerator rng) : base(identifier, key, rng) { }
    }
}
