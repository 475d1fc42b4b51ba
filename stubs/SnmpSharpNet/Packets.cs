// Stand-in for the SnmpSharpNet library, which no registry here serves: SNMP v1, v2c and v3 trap
// decoding with the v3 user-based security model (RFC 3412, 3414, 3416), only the members that
// RenneVex calls, written from those callers and the RFCs.
using System;
using System.Linq;
using System.Security.Cryptography;

namespace SnmpSharpNet
{
    public enum SnmpVersion { Ver1 = 0, Ver2 = 1, Ver3 = 3 }

    public enum AuthenticationDigests { None, MD5 }

    public enum PrivacyProtocols { None, DES }

    public abstract class SnmpPacket
    {
        public Pdu Pdu { get; protected set; }

        // The version field of an SNMP message; throws SnmpException when the buffer holds none.
        public static int GetProtocolVersion(byte[] buf, int len)
        {
            BerReader r = new BerReader(buf, 0, len);
            r.Enter(0x30);
            return r.Int();
        }

        public abstract void decode(byte[] buf, int len);

        // Reads a PDU: a v1 Trap-PDU (0xA4) or a v2 PDU with request-id, error-status and error-index.
        internal static Pdu ReadPdu(BerReader r)
        {
            Pdu pdu = new Pdu();
            pdu.Type = (PduType)r.Peek();
            r.Enter(r.Peek());
            int fields = pdu.Type == (PduType)0xA4 ? 5 : 3;
            for (int i = 0; i < fields; i++)
                r.Value();
            int end = r.Enter(0x30);
            while (r.Pos < end)
            {
                r.Enter(0x30);
                Vb vb = new Vb();
                vb.Oid = r.Value();
                vb.Value = r.Value();
                pdu.VbList.Add(vb);
            }
            return pdu;
        }

        // Reads a v1 or v2c message: version, community, PDU.
        protected void DecodeCommunity(byte[] buf, int len)
        {
            BerReader r = new BerReader(buf, 0, len);
            r.Enter(0x30);
            r.Int();
            r.Bytes(0x04);
            Pdu = ReadPdu(r);
        }
    }

    public class SnmpV1TrapPacket : SnmpPacket
    {
        public override void decode(byte[] buf, int len) { DecodeCommunity(buf, len); }
    }

    public class SnmpV2Packet : SnmpPacket
    {
        public override void decode(byte[] buf, int len) { DecodeCommunity(buf, len); }
    }

    public class UserSecurityModel
    {
        public OctetString EngineId = new OctetString("");
        public OctetString SecurityName = new OctetString("");
        public AuthenticationDigests Authentication = AuthenticationDigests.None;
        public PrivacyProtocols Privacy = PrivacyProtocols.None;
        public OctetString AuthenticationSecret = new OctetString("");
        public OctetString PrivacySecret = new OctetString("");

        // RFC 3414 A.2.1: MD5 over the password repeated to 1 MiB, localized to the engine.
        internal byte[] LocalizedKey(OctetString secret)
        {
            byte[] password = secret.ToArray();
            byte[] stretched = new byte[1048576];
            for (int i = 0; i < stretched.Length; i++)
                stretched[i] = password[i % password.Length];
            using (MD5 md5 = MD5.Create())
            {
                byte[] ku = md5.ComputeHash(stretched);
                return md5.ComputeHash(ku.Concat(EngineId.ToArray()).Concat(ku).ToArray());
            }
        }
    }

    public class SnmpV3Packet : SnmpPacket
    {
        public UserSecurityModel USM { get; private set; }
        private int flags;
        private int authParamsAt;
        private byte[] authParams;
        private byte[] privParams;

        public SnmpV3Packet()
        {
            USM = new UserSecurityModel();
        }

        // Reads the header and the USM parameters without checking or decrypting anything;
        // throws SnmpException when the buffer holds no v3 message.
        public UserSecurityModel GetUSM(byte[] buf, int len)
        {
            ReadHeader(buf, len);
            return USM;
        }

        private BerReader ReadHeader(byte[] buf, int len)
        {
            BerReader r = new BerReader(buf, 0, len);
            r.Enter(0x30);
            if (r.Int() != (int)SnmpVersion.Ver3)
                throw new SnmpException("Not an SNMPv3 message");
            r.Enter(0x30);
            r.Int();
            r.Int();
            flags = r.Bytes(0x04)[0];
            if (r.Int() != 3)
                throw new SnmpException("Not the user-based security model");
            r.Next(0x04);
            r.Enter(0x30);
            USM.EngineId = new OctetString(r.Bytes(0x04));
            r.Int();
            r.Int();
            USM.SecurityName = new OctetString(r.Bytes(0x04));
            authParams = r.Bytes(0x04);
            authParamsAt = r.Pos - authParams.Length;
            privParams = r.Bytes(0x04);
            return r;
        }

        // Checks the HMAC-MD5-96 of an authenticated message and decrypts a DES-CBC private one
        // with the secrets set in USM; throws when either fails or the security level differs.
        public override void decode(byte[] buf, int len)
        {
            BerReader r = ReadHeader(buf, len);
            bool auth = (flags & 1) != 0, priv = (flags & 2) != 0;
            if (auth != (USM.Authentication != AuthenticationDigests.None) || priv != (USM.Privacy != PrivacyProtocols.None))
                throw new SnmpException("Security level does not match the user's");
            if (auth)
            {
                byte[] message = new byte[len];
                Array.Copy(buf, message, len);
                Array.Clear(message, authParamsAt, authParams.Length);
                using (HMACMD5 hmac = new HMACMD5(USM.LocalizedKey(USM.AuthenticationSecret)))
                {
                    if (authParams.Length != 12 || !hmac.ComputeHash(message).Take(12).SequenceEqual(authParams))
                        throw new SnmpException("Authentication failed");
                }
            }
            if (priv)
            {
                byte[] encrypted = r.Bytes(0x04);
                byte[] key = USM.LocalizedKey(USM.PrivacySecret);
                if (privParams.Length != 8 || encrypted.Length % 8 != 0)
                    throw new SnmpException("Decryption failed");
                byte[] iv = key.Skip(8).Select((b, i) => (byte)(b ^ privParams[i])).ToArray();
                using (DES des = DES.Create())
                {
                    des.Mode = CipherMode.CBC;
                    des.Padding = PaddingMode.None;
                    using (ICryptoTransform decryptor = des.CreateDecryptor(key.Take(8).ToArray(), iv))
                    {
                        byte[] plain = decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
                        r = new BerReader(plain, 0, plain.Length);
                    }
                }
            }
            r.Enter(0x30);
            r.Bytes(0x04);
            r.Bytes(0x04);
            Pdu = ReadPdu(r);
        }
    }
}
