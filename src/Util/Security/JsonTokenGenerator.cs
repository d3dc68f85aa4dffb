/*
 * Builds and checks signed, expiring tokens that carry a claims object of type T as JSON. Generate
 * serializes the claims, puts the kind identifier, the UTC issue ticks and a fresh salt in front,
 * appends an HMAC-SHA256 over those bytes and Base64-encodes the result. Extract undoes this in
 * reverse, checking length, kind, signature and age before it parses any JSON. Both sides need the
 * same identifier and key.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlvoNex.Util.Security
{
    /// <summary>
    /// Thrown for every token that can't be trusted or read.
    /// </summary>
    public class JsonTokenGeneratorException : Exception
    {
        public JsonTokenGeneratorException(string message) : base(message)
        {
        }

        public JsonTokenGeneratorException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Signed tokens carrying claims as JSON. Layout before Base64: the 4-byte identifier of the
    /// token kind, the issue time (UTC ticks, 8 bytes), a 16-byte random salt, the claims as UTF-8
    /// JSON, then the HMAC-SHA256 of all of that under the key.
    /// </summary>
    public class JsonTokenGenerator<T>
    {
        private const int IdentifierSize = 4;
        private const int TimeSize = 8;
        private const int SaltSize = 16;
        private const int SignatureSize = 32;
        /// <summary>
        /// 4 + 8 + 16 = 28, so the JSON claims start at byte 28, and a decoded token needs at least
        /// 28 + 32 = 60 bytes even when the claims are empty.
        /// </summary>
        private const int HeaderSize = IdentifierSize + TimeSize + SaltSize;

        private readonly byte[] identifier;
        private readonly byte[] key;
        /// <summary>
        /// Generate locks on this instance around each draw, so one source can serve concurrent
        /// calls.
        /// </summary>
        private readonly RandomNumberGenerator rng;

        public JsonTokenGenerator(byte[] identifier, byte[] key) : this(identifier, key, new RNGCryptoServiceProvider())
        {
        }

        public JsonTokenGenerator(byte[] identifier, byte[] key, RandomNumberGenerator rng)
        {
            this.identifier = identifier;
            this.key = key;
            this.rng = rng;
        }

        public string Generate(T claims, DateTime now)
        {
            // A null claims object serializes as the JSON literal null, which Extract reads back
            // as null and, for a reference T, rejects as having no claims.
            var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(claims));
            var salt = new byte[SaltSize];
            lock (rng)
            {
                rng.GetBytes(salt);
            }

            // BitConverter writes the ticks in this machine's byte order, and Extract reads them
            // back the same way at offset 4. With 10 bytes of JSON the payload is 38 bytes, the
            // signed token 70 bytes and the Base64 string 96 characters.
            var payload = identifier
                .Concat(BitConverter.GetBytes(now.ToUniversalTime().Ticks))
                .Concat(salt)
                .Concat(json)
                .ToArray();
            return Convert.ToBase64String(payload.Concat(Sign(payload)).ToArray());
        }

        public T Extract(string token, DateTime now, TimeSpan maxAge)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new JsonTokenGeneratorException("No token");
            }

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(token);
            }
            catch (FormatException e)
            {
                throw new JsonTokenGeneratorException("Token is not Base64", e);
            }

            if (bytes.Length < HeaderSize + SignatureSize)
            {
                throw new JsonTokenGeneratorException("Token is too short");
            }

            if (!bytes.Take(IdentifierSize).SequenceEqual(identifier))
            {
                throw new JsonTokenGeneratorException("Token is of another kind");
            }

            var payload = bytes.Take(bytes.Length - SignatureSize).ToArray();
            var expected = Sign(payload);
            // Every signature byte is compared and the differences are ORed together, so the time
            // taken does not depend on where the first mismatch lies.
            var difference = 0;
            for (var i = 0; i < SignatureSize; i++)
            {
                difference |= expected[i] ^ bytes[payload.Length + i];
            }
            if (difference != 0)
            {
                throw new JsonTokenGeneratorException("Token signature does not match");
            }

            var issued = new DateTime(BitConverter.ToInt64(payload, IdentifierSize), DateTimeKind.Utc);
            // An age exactly equal to maxAge still passes: for a token issued at 12:00 with five
            // minutes allowed, a check at 12:05 succeeds and one a tick later throws.
            if (now.ToUniversalTime() - issued > maxAge)
            {
                throw new JsonTokenGeneratorException("Token has expired");
            }

            try
            {
                var claims = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(payload, HeaderSize, payload.Length - HeaderSize));
                if (claims == null)
                {
                    throw new JsonTokenGeneratorException("Token has no claims");
                }
                return claims;
            }
            catch (JsonException e)
            {
                throw new JsonTokenGeneratorException("Token claims can't be read", e);
            }
        }

        /// <summary>
        /// A new HMAC for each call keeps concurrent Generate and Extract calls from sharing hash
        /// state.
        /// </summary>
        private byte[] Sign(byte[] payload)
        {
            using (var hmac = new HMACSHA256(key))
            {
                return hmac.ComputeHash(payload);
            }
        }
    }
}
