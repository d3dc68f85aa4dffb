/*
 * Payload for the signed token placed on the login page, naming the nonce, application and user;
 * the generator passes its four-byte identifier and key to JsonTokenGenerator.
 */
using AlvoNex.Util.Security;
using Newtonsoft.Json;
using System.Security.Cryptography;

namespace AlvoNex.IisModuleLib.Tokens
{
    class RequestToken
    {
        [JsonProperty(PropertyName = "nonce")]
        public string Nonce { get; set; }

        [JsonProperty(PropertyName = "applicationId")]
        public string ApplicationId { get; set; }

        [JsonProperty(PropertyName = "username")]
        public string Username { get; set; }
    }

    class RequestTokenGenerator : JsonTokenGenerator<RequestToken>
    {
        private static readonly byte[] identifier = { 0x01, 0xFF, 0xDA, 0xD0 };

        public RequestTokenGenerator(byte[] key) : base(identifier, key) { }

        public RequestTokenGenerator(byte[] key, RandomNumberGenerator rng) : base(identifier, key, rng) { }
    }
}
