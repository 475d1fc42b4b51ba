/*
 * Holds one SNMPv3 user's authentication and privacy settings and decides whether an incoming
 * engine ID and security name belong to that user. All settings are fixed at construction and
 * exposed read-only.
 */
using System;
using SnmpSharpNet;

namespace RenneVex
{
    public class USMPeer
    {
        private OctetString _engineId;
        private OctetString _securityName;

        public AuthenticationDigests AuthenticationType { get; private set; }
        public OctetString AuthenticationSecret { get; private set; }
        public PrivacyProtocols PrivacyType { get; private set; }
        public OctetString PrivacySecret { get; private set; }

        // engineId null: the peer matches its user name from any engine.
        public USMPeer(OctetString engineId, OctetString securityName, AuthenticationDigests authenticationType, OctetString authenticationSecret, PrivacyProtocols privacyType, OctetString privacySecret)
        {
            _engineId = engineId;
            _securityName = securityName;
            AuthenticationType = authenticationType;
            AuthenticationSecret = authenticationSecret;
            PrivacyType = privacyType;
            PrivacySecret = privacySecret;
        }

        public bool IsMatch(OctetString engineId, OctetString securityName)
        {
            // A peer built with a null engine ID never matches here, even when the name is right;
            // only the one-argument overload can match it.
            return _engineId != null && _engineId.Equals(engineId) && IsMatch(securityName);
        }

        public bool IsMatch(OctetString securityName)
        {
            // The name octets must match exactly, including case and length; a peer built with a
            // null security name throws here.
            return _securityName.Equals(securityName);
        }
    }
}
