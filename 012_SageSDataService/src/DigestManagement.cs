using System;
using System.Collections.Generic;

namespace Sage.SData.Service
{
    /// <summary>
    /// Issues the nonces of the Digest challenges and tells whether a nonce a client answers with is
    /// still current.
    /// </summary>
    static class DigestManagement
    {
        private static readonly TimeSpan NonceLifetime = TimeSpan.FromMinutes(10);
        private static readonly Dictionary<string, DateTime> _oNonces = new Dictionary<string, DateTime>();

        public class DigestDetails
        {
            public string UnauthorizedNonce { get; set; }
            public string Opaque { get; set; }
        }

        /// <summary>
        /// A new nonce for a challenge; the opaque value is kept when the caller has one.
        /// </summary>
        public static DigestDetails NewDigest(ProtocolRequest request, string opaque)
        {
            var details = new DigestDetails
            {
                UnauthorizedNonce = Guid.NewGuid().ToString("N"),
                Opaque = String.IsNullOrEmpty(opaque) ? Guid.NewGuid().ToString("N") : opaque
            };
            lock (_oNonces)
            {
                RemoveExpired();
                _oNonces[details.UnauthorizedNonce] = DateTime.UtcNow;
            }
            return details;
        }

        /// <summary>
        /// A nonce is stale when this service did not issue it or its lifetime has passed.
        /// </summary>
        public static bool IsStale(ProtocolRequest request, string nonce)
        {
            lock (_oNonces)
            {
                RemoveExpired();
                return nonce == null || !_oNonces.ContainsKey(nonce);
            }
        }

        public static void Stop()
        {
            lock (_oNonces)
                _oNonces.Clear();
        }

        private static void RemoveExpired()
        {
            var now = DateTime.UtcNow;
            foreach (var nonce in new List<string>(_oNonces.Keys))
                if (now - _oNonces[nonce] > NonceLifetime)
                    _oNonces.Remove(nonce);
        }
    }
}
