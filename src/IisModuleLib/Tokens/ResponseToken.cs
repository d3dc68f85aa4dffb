/*
 * Payload of the signed reply posted back to /alvonex; the module checks its nonce, application id
 * and username against the challenge token and configuration.
 */
using AlvoNex.Util.Security;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace AlvoNex.IisModuleLib.Tokens
{
    class ResponseToken
    {
        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }

        [JsonProperty(PropertyName = "applicationId")]
        public string ApplicationId { get; set; }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }
    }

    class ResponseTokenGenerator : JsonTokenGenerator<ResponseToken>
    {
        private static readonly byte[] identifier = { 0x01, 0xFF, 0xDA, 0xE0 };

        public ResponseTokenGenerator(byte[] key) : base(identifier, key) { }

        public ResponseTokenGenerator(byte[] key, RandomNumberGenerator rng) : base(identifier, key, rng) { }
    }
}
