/*
 * A plain holder of three string settings for an SNMPv3 receiver.
 */
using System;

namespace RenneVex
{
    public class SNMPV3Receiver
    {
        public String UseName { get; set; }
        public String PasswordAES { get; set; }
        public String Password { get; set; }
    }
}
