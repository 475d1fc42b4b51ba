/*
 * Runs as a Windows service that receives SNMP traps on UDP and forwards each one as an alarm
 * through RequestBuilder. OnStart must run in order: build the key and IV from the MAC address,
 * read the SQL Server settings from a file found via the registry, then load the sign-in user, the
 * SNMPv3 users and the trap port from the database, and only then start the two background
 * threads. The listener thread decodes v1, v2c or v3 packets and, under gTrapMsgLock, appends each
 * message to one of two alternating lists holding up to gTotalCnt entries each. The forwarder
 * thread polls every 500 ms, sends new entries from both lists, signs in again and resends once
 * when a send does not return SUCCESS, and clears a list once gTotalCnt of its entries have been
 * sent. All shared state lives in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using SnmpSharpNet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Data;
using System.Configuration;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Management;

namespace RenneVex
{
    public class RenneVex : ServiceBase
    {
        /// <summary>
        /// Nothing shown assigns this, so Dispose only disposes it when it is non-null.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// SNMPv3 peers rebuilt by AddPeer from gSNMPV3UserList each time the listener starts;
        /// FindPeer searches it for every v3 packet.
        /// </summary>
        public static List<USMPeer> _usmPeers = new List<USMPeer>();

        /// <summary>
        /// Double buffer of received traps: AddEventMsg appends to the list chosen by
        /// gTrapMsgLisStep, and TrapToEventServer clears a list only after gTotalCnt of its entries
        /// have been forwarded.
        /// </summary>
        public static List<TrapMsg> gTrapMsgList = new List<TrapMsg>();
        public static List<TrapMsg> gTrapMsgListSe = new List<TrapMsg>();
        /// <summary>
        /// Guards the list appends, the step switch, the update flag and the list resets shared by
        /// the listener and forwarder threads.
        /// </summary>
        private static readonly object gTrapMsgLock = new object();
        /// <summary>
        /// Serializes appends to the daily log file, which is written from the service thread and
        /// both worker threads.
        /// </summary>
        private static readonly object gLogLock = new object();
        /// <summary>
        /// Filled from the JSON that OnStart reads from the database, with each Password set from
        /// AESDecrypt of PasswordAES.
        /// </summary>
        public static List<SNMPV3Receiver> gSNMPV3UserList = new List<SNMPV3Receiver>();
        public static List<MySqlSetting> gMySqlUserList = new List<MySqlSetting>();
        public static List<User> gUserList = new List<User>();

        /// <summary>
        /// Raw JSON read from the database; OnStart parses it only when it is longer than three
        /// characters.
        /// </summary>
        public static String gSNMPV3UserListString = "";
        public static String gUserListString = "";

        /// <summary>
        /// Selects the list AddEventMsg appends to: 1 for gTrapMsgList, 2 for gTrapMsgListSe; it
        /// switches when the current list reaches gTotalCnt.
        /// </summary>
        public static int gTrapMsgLisStep = 1;

        /// <summary>
        /// Collects the varbind values of the packet being decoded, one per line; it is reset to
        /// empty at the end of every receive loop pass.
        /// </summary>
        public static String strReceiveMsg = "";

        public static Thread listenThread = null;
        public static Thread trapToEventThread = null;
        public static bool gBtnListenFlag = false; //Listen to Trap Server button flag
        public static bool gBtnTrapToEventFlag = false;

        /// <summary>
        /// Only v3 is enabled by default; packets of a disabled version are received and then
        /// dropped without a log entry.
        /// </summary>
        public static bool gEnableV1 = false;
        public static bool gEnableV2c = false;
        public static bool gEnableV3 = true;

        /// <summary>
        /// Loop condition of ListenTrapServer; StopListenTrap clears it.
        /// </summary>
        public static bool gRunningFlag = true;
        public static bool gTrapToEventRunningFlag = true;
        /// <summary>
        /// When false, AddEventMsg drops traps and the forwarder skips sending but still advances
        /// its counters.
        /// </summary>
        public static bool gTrapToEventEnableFlag = true;

        /// <summary>
        /// Replaced in OnStart by the database value, or "162" when reading throws.
        /// </summary>
        public static String gTrapPort = "162";

        public static bool gStartListenTrapFlag = false;
        public static bool gStartTrapToEventFlag = false;

        /// <summary>
        /// Set by AddEventMsg after each append and cleared by the forwarder before each forwarding
        /// pass.
        /// </summary>
        public static bool gUpdateTrapFlag = false;

        /// <summary>
        /// gUpdateTrapCnt is the count of gTrapMsgList after the latest append, gUpdateTrapCntOld
        /// is the index of the first unsent entry, and gUpdateTrapCntNew counts the entries sent so
        /// far; for example, with Old 3 and Cnt 5 the forwarder sends indexes 3 and 4, and Old and
        /// New both end at 5.
        /// </summary>
        public static int gUpdateTrapCnt = 0;
        public static int gUpdateTrapCntOld = 0;
        public static int gUpdateTrapCntNew = 0;

        /// <summary>
        /// The same three counters, kept for gTrapMsgListSe.
        /// </summary>
        public static int gUpdateTrapCntSe = 0;
        public static int gUpdateTrapCntOldSe = 0;
        public static int gUpdateTrapCntNewSe = 0;

        /// <summary>
        /// Overwritten in OnStart by the API_URL of the last user record read from the database.
        /// </summary>
        public static string API_URL = "https://127.0.0.1:8080/api/access/onguard/openaccess/";
        /// <summary>
        /// Sign-in credentials that every SignIn and SignInAg call reuses; they are set from the
        /// last user record in OnStart.
        /// </summary>
        public static String gUserName = "";
        public static String gPassword="";
        public static String gID="";

        /// <summary>
        /// init_Encrypt prefixes gkey with eight characters of the MAC string and giv with four, so
        /// every AESDecrypt call after it uses the combined values.
        /// </summary>
        public static string gkey = "KEY_PLACEHOLDER_24_CHARS";
        public static string giv = "IV_PLACEHOLD";

        /// <summary>
        /// Capacity of each trap list, and the sent count at which the forwarder resets a list.
        /// </summary>
        public static int gTotalCnt = 1000;

        /// <summary>
        /// SQL Server settings filled by get_MySql_Setting; any login_type not containing "SQL
        /// Server Authentication", including the default, selects integrated security in
        /// BuildConnectionString.
        /// </summary>
        public static string serverip = "";
        public static string port = "1433";
        public static string login_type = "3306";
        public static string userid = "";
        public static string password = "";

        /// <summary>
        /// InitializeComponent sets the ServiceName under which the service control manager runs
        /// this instance.
        /// </summary>
        public RenneVex() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Appends a timestamped line to Log\&lt;yyyy-MM-dd&gt;.log under the application base
        /// directory, so each day gets a new file. An IOException is retried once by writing the
        /// exception message instead, and a second failure propagates to the caller.
        /// </summary>
        public static void WritLog(string logString)
        {
            String logPath = AppDomain.CurrentDomain.BaseDirectory + "Log";
            // Creates the Log folder on first use, because File.AppendText does not create missing
            // directories.
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }
            String filePath = AppDomain.CurrentDomain.BaseDirectory + @"Log\" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            // The path is built outside the lock, but the append runs inside it so concurrent
            // threads do not collide on the same file.
            lock (gLogLock)
            {
                try
                {
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        // Each entry starts with the time and date and ends with an extra blank
                        // line, because WriteLine adds its own line break after the "\r\n".
                        sw.WriteLine(DateTime.Now.ToString(@"HH:mm:ss yyyy-MM-dd: ") + logString + "\r\n");
                        sw.Flush();
                        sw.Close();
                        sw.Dispose();
                    }
                }
                catch (IOException e)
                {
                    using (StreamWriter sw = File.AppendText(filePath))
                    {
                        sw.WriteLine(DateTime.Now.ToString(@"HH:mm:ss yyyy-MM-dd: ") + e.Message + "\r\n");
                        sw.Flush();
                        sw.Close();
                        sw.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: the key must exist before any AESDecrypt call, the database settings
        /// before any query, and the v3 users before the listener builds its peers.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Runs only once per start, because every call prefixes gkey and giv again.
            init_Encrypt();
            get_MySql_Setting();
            // Adds the port in SQL Server "host,port" form when it is not 1433 and none is present
            // yet; for example, "dbhost" with port "1500" becomes "dbhost,1500".
            if(!port.Equals("1433") && !serverip.Contains(","))
                serverip = serverip + "," + port;
            WritLog("MySQL: " + serverip + ", " + port + ", "+ login_type);
            gUserListString = read_userList_From_MySql();
            // A failed read returns an empty string, and the length test also skips trivial JSON
            // such as "[]".
            if (gUserListString.Length > 3) {
                gUserList.Clear();
                AES enc = new AES();
                gUserList = JsonConvert.DeserializeObject<List<User>>(gUserListString);
                // Each record overwrites the global sign-in fields, so the last record in the list
                // wins.
                for (int i = 0; i < gUserList.Count; i++) {
                    // Trailing NUL characters are trimmed from the AESDecrypt result before it is
                    // stored.
                    gUserList[i].password = enc.AESDecrypt(gUserList[i].password_aes, gkey, giv).TrimEnd('\0');
                    API_URL = gUserList[i].API_URL;
                    gUserName = enc.AESDecrypt(gUserList[i].user_name, gkey, giv).TrimEnd('\0');
                    gPassword = gUserList[i].password;
                    gID = gUserList[i].directory_id;
                }
            }
            WritLog("User: " + API_URL);
            // Signs in before the threads start; a failure is only logged, and the forwarder signs
            // in again after a failed send.
            btnSignIn_Click();

            gSNMPV3UserListString = read_v3userList_From_MySql();
            if (gSNMPV3UserListString.Length > 3) {
                gSNMPV3UserList.Clear();
                AES enc = new AES();
                gSNMPV3UserList = JsonConvert.DeserializeObject<List<SNMPV3Receiver>>(gSNMPV3UserListString);
                for (int i = 0; i < gSNMPV3UserList.Count; i++) {
                    // These passwords become both the authentication secret and the privacy secret
                    // in AddPeer.
                    gSNMPV3UserList[i].Password = enc.AESDecrypt(gSNMPV3UserList[i].PasswordAES, gkey, giv).TrimEnd('\0');
                }
            }
            try
            {
                // Returns "162" when no row exists; the catch covers failures that escape the
                // reader's own handling.
                gTrapPort = read_SNMPCFG_From_MySql();
            }
            catch (Exception e) {
                gTrapPort = "162";
                WritLog("Ex1002" + e.ToString());
            }
            WritLog("gTrapPort: " + gTrapPort);
            try
            { 
                // Both threads are background threads, so they do not keep the process alive after
                // the service stops.
                listenThread = new Thread(new ThreadStart(ListenTrapServer));
                listenThread.IsBackground = true;
                listenThread.Start();
            }
            catch(Exception e)
            {
                WritLog("Ex1002"+ e.ToString());
            }

            try
            {
                trapToEventThread = new Thread(new ThreadStart(TrapToEventServer));
                trapToEventThread.IsBackground = true;
                trapToEventThread.Start();
            }
            catch (Exception e)
            {
                WritLog("Ex1003" + e.ToString());
            }            
        }

        protected override void OnStop()
        {
            // Clears both running flags and aborts both worker threads.
            StopListenTrap();
            StopTrapToEvent();
            WritLog("StopListenTrap, StopTrapToEvent!");
        }

        /// <summary>
        /// Returns the appSettings value for the key, or defaultValue when the key is missing or
        /// empty.
        /// </summary>
        public static String ReadAppSettings(string key, string defaultValue)
        {
            String result = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrEmpty(result))
            {
                result = defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Clearing gRunningFlag ends the loop at its next check, and Abort interrupts a
        /// ReceiveFrom that could otherwise block for up to the 300-second timeout.
        /// </summary>
        public void StopListenTrap()
        {
            try
            {
                if (listenThread != null)
                {
                    gRunningFlag = false;
                    listenThread.Abort();
                    gBtnListenFlag = false;
                }
            }
            catch (Exception e)
            {
                WritLog("Ex1004"+ e.ToString());
            }

        }

        /// <summary>
        /// Binds a UDP socket on every IPv4 interface at gTrapPort, then reads one datagram per
        /// pass until gRunningFlag is cleared. Each datagram's version is read first; the matching
        /// decoder's varbind values become a message that AddEventMsg queues. Receive timeouts and
        /// decode errors drop only that datagram.
        /// </summary>
        private void ListenTrapServer()
        {
            Socket socket = null;
            try
            {
                // A non-numeric port throws here; the outer catch logs it and the thread ends.
                int receiveport = Convert.ToInt32(gTrapPort);
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                EndPoint endpoint = new IPEndPoint(IPAddress.Any, receiveport);
                // The 300000 ms receive timeout makes ReceiveFrom throw every five minutes when
                // idle, so gRunningFlag is rechecked even with no traffic.
                try
                {
                    //bind socket
                    socket.Bind(endpoint);

                    //set the receive timeout after bind and before operations are performed
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 300000);
                }
                catch (Exception ex)
                {
                    WritLog("Ex1005"+ ex.ToString());
                    socket.Close();
                    return;
                }
                int inlen = -1;
                bool bParseFlag = true;

                // Builds the v3 peers once per listener start from the users OnStart already
                // decoded.
                AddPeer();
                while (gRunningFlag)
                {
                    //have to receive as fast as we can so make big buffer
                    byte[] indata = new byte[0x100000];
                    // A 1 MiB buffer is allocated for every datagram, and ReceiveFrom fills peer
                    // with the sender's endpoint.
                    EndPoint peer = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        inlen = socket.ReceiveFrom(indata, ref peer);
                    }
                    catch (Exception ex)
                    {
                        strReceiveMsg = "Exception {0}" + ex.Message;
                        // The -1 matches neither branch, so a timeout or receive error just moves
                        // on to the next pass.
                        inlen = -1;
                    }
                    if (inlen > 0)
                    {
                        strReceiveMsg = "";
                        // Check protocol version int                  

                        String strIP = peer.ToString().Split(':')[0];

                        // The sender address is the part of the endpoint string before the colon,
                        // and the time uses the general date/time format.
                        String strTime = DateTime.Now.ToString("G");

                        int ver = -1;
                        try
                        {
                            // If the version cannot be read, ver stays -1 and no decoder branch
                            // runs.
                            ver = SnmpPacket.GetProtocolVersion(indata, inlen);
                        }
                        catch (Exception ex)
                        {
                            WritLog("Ex1009" + ex.ToString());
                        }
                        if (ver == (int)SnmpVersion.Ver1 && gEnableV1)
                        {
                            bParseFlag = true;
                            // Parse SNMP Version 1 TRAP packet                 
                            SnmpV1TrapPacket pkt = new SnmpV1TrapPacket();
                            // For v1 only the varbind values are kept, one per line; OIDs and the
                            // trap header are not included.
                            try
                            {
                                pkt.decode(indata, inlen);
                                String sReceiveMsgTemp = "";
                                foreach (Vb v in pkt.Pdu.VbList)
                                {
                                    sReceiveMsgTemp = sReceiveMsgTemp + v.Value.ToString() + "\r\n";
                                }
                                strReceiveMsg = strReceiveMsg + sReceiveMsgTemp;
                            }
                            catch (Exception ex)
                            {
                                bParseFlag = false;
                                WritLog("Ex1006" + ex.ToString());
                            }
                            if (bParseFlag)
                            {
                                AddEventMsg(strTime, strIP, strReceiveMsg);
                            }
                        }
                        else if (ver == (int)SnmpVersion.Ver2 && gEnableV2c)
                        {
                            bParseFlag = true;
                            // Parse SNMP Version 2 TRAP packet                 
                            SnmpV2Packet pkt = new SnmpV2Packet();
                            try
                            {
                                pkt.decode(indata, inlen);
                                // A v2 PDU that is not a trap is still queued, carrying this
                                // marker text, because bParseFlag stays true.
                                if (pkt.Pdu.Type != PduType.V2Trap)
                                {
                                    strReceiveMsg = strReceiveMsg + "*** NOT an SNMPv2 trap ****";
                                }
                                else
                                {
                                    foreach (Vb v in pkt.Pdu.VbList)
                                    {
                                        // Writes each OID, value type name and value to the
                                        // console, while only the value goes into the message.
                                        Console.WriteLine("**** {0} {1}: {2}",
                                            v.Oid.ToString(),
                                            SnmpConstants.GetTypeName(v.Value.Type),
                                            v.Value.ToString());
                                        strReceiveMsg = strReceiveMsg + v.Value.ToString() + "\r\n";
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                bParseFlag = false;
                                WritLog("Ex1007" + ex.ToString());
                            }
                            if (bParseFlag)
                            {
                                AddEventMsg(strTime, strIP, strReceiveMsg);
                            }
                        }
                        else if (ver == (int)SnmpVersion.Ver3 && gEnableV3)
                        {
                            SnmpV3Packet pkt = new SnmpV3Packet();
                            UserSecurityModel parms;
                            try
                            {
                                // Reads the engine id and security name from the header without
                                // decoding the rest, so the matching peer's secrets can be chosen
                                // before the full decode.
                                parms = pkt.GetUSM(indata, inlen);
                            }
                            catch (Exception ex)
                            {
                                WritLog("Ex1009" + ex.ToString());
                                continue;
                            }
                            // Packets without an engine id or a security name are dropped without
                            // a log entry.
                            if (parms.EngineId.Length > 0 && parms.SecurityName.Length > 0)
                            {
                                bParseFlag = true;
                                try
                                {
                                    USMPeer peerV3 = FindPeer(parms.EngineId, parms.SecurityName);
                                    // Traps from users not in _usmPeers are dropped without a log
                                    // entry.
                                    if (peerV3 == null) {
                                        strReceiveMsg = "";
                                        continue;
                                    }
                                    else
                                    {
                                        // Copies the peer's protocols and secrets into the packet
                                        // before decode, so authentication and decryption use that
                                        // user's settings.
                                        pkt.USM.Authentication = peerV3.AuthenticationType;
                                        pkt.USM.Privacy = peerV3.PrivacyType;
                                        if (peerV3.PrivacyType != PrivacyProtocols.None)
                                        {
                                            pkt.USM.PrivacySecret.Set(peerV3.PrivacySecret);
                                        }
                                        if (peerV3.AuthenticationType != AuthenticationDigests.None)
                                        {
                                            pkt.USM.AuthenticationSecret.Set(peerV3.AuthenticationSecret);
                                        }
                                        bParseFlag = true;
                                        try
                                        {
                                            pkt.decode(indata, inlen);
                                            String sReceiveMsgTemp = "";
                                            foreach (Vb v in pkt.Pdu.VbList)
                                            {
                                                sReceiveMsgTemp = sReceiveMsgTemp + v.Value.ToString() + "\r\n";
                                            }
                                            strReceiveMsg = strReceiveMsg + sReceiveMsgTemp;
                                        }
                                        catch (Exception ex)
                                        {
                                            bParseFlag = false;
                                            WritLog("Ex1008" + ex.ToString());
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // Any other failure during lookup or setup drops the packet
                                    // without logging it.
                                    bParseFlag = false;
                                }
                                if (bParseFlag)
                                {
                                    AddEventMsg(strTime, strIP, strReceiveMsg);
                                }
                            }
                        }
                    }
                    else if (inlen == 0)
                    {
                        // The reset that follows overwrites this text, so zero-length packets
                        // leave no trace.
                        strReceiveMsg = "Zero length packet received.";
                    }
                    strReceiveMsg = "";
                }
                try
                {
                    // Shuts down the socket normally once gRunningFlag has been cleared.
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    socket = null;
                }
                catch(Exception ex)
                {
                    WritLog("Ex1010" + ex.ToString());
                }

            }
            catch (Exception e)
            {
                // Closes the socket when the listener fails outside the inner handlers; socket may
                // still be null here if creating it failed.
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    socket = null;
                }
                catch (Exception ex)
                {
                    WritLog("Ex1011" + ex.ToString());
                }
                WritLog("Ex1012" + e.ToString());
            }

        }

        /// <summary>
        /// Every user gets MD5 authentication and DES privacy, with the same password as both
        /// secrets and no engine id, so FindPeer matches them through its name-only pass. If one
        /// record throws, the peers added before it remain.
        /// </summary>
        private void AddPeer()
        {
            _usmPeers.Clear();
            try
            { 
                for (int i = 0; i < gSNMPV3UserList.Count; i++) {
                    _usmPeers.Add(new USMPeer(null, new OctetString(gSNMPV3UserList[i].UseName), AuthenticationDigests.MD5, new OctetString(gSNMPV3UserList[i].Password), PrivacyProtocols.DES, new OctetString(gSNMPV3UserList[i].Password)));
                }                                        
            }
            catch (Exception e)
            {
                WritLog("Ex1013" + e.ToString());
            }
        }

        /// <summary>
        /// Tries an engine id plus security name match first, then a security name match alone. The
        /// first match in list order wins, so with duplicate names the earliest entry is used; null
        /// means an unknown user.
        /// </summary>
        private USMPeer FindPeer(OctetString engineId, OctetString securityName)
        {
            if (engineId != null)
            {
                foreach (USMPeer p in _usmPeers)
                {
                    if (p.IsMatch(engineId, securityName))
                    {
                        return p;
                    }
                }
            }
            foreach (USMPeer p in _usmPeers)
            {
                if (p.IsMatch(securityName))
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Queues one trap under gTrapMsgLock, numbering it by its index in the chosen list. For
        /// example, with gTotalCnt 1000, the 1000th append to gTrapMsgList switches the step to 2,
        /// and later traps go to gTrapMsgListSe until that list reaches 1000 and the step returns
        /// to 1.
        /// </summary>
        private void AddEventMsg(String strTime, String strIP, String strReceiveMsg)
        {
            // With forwarding disabled, traps are discarded rather than queued.
            if (!gTrapToEventEnableFlag) {
                return;
            }
            lock (gTrapMsgLock)
            {
                TrapMsg trap = new TrapMsg();
                if (gTrapMsgLisStep == 1)
                {
                    // Cnt is the list count before the add, so it equals the new entry's index.
                    trap.Cnt = gTrapMsgList.Count().ToString();
                    trap.Time = strTime;
                    trap.IP = strIP;
                    trap.Message = strReceiveMsg;
                    gTrapMsgList.Add(trap);

                }
                else if (gTrapMsgLisStep == 2)
                {
                    trap.Cnt = gTrapMsgListSe.Count().ToString();
                    trap.Time = strTime;
                    trap.IP = strIP;
                    trap.Message = strReceiveMsg;
                    gTrapMsgListSe.Add(trap);
                }
                else
                {
                    WritLog("Receive Step OverLoad!");
                }
                if (gTrapMsgList.Count() == gTotalCnt)
                {
                    gTrapMsgLisStep = 2;
                }

                if (gTrapMsgListSe.Count() == gTotalCnt)
                {
                    gTrapMsgLisStep = 1;
                }

                // Both lists at capacity means the forwarder has not cleared either one, and this
                // is logged.
                if (gTrapMsgListSe.Count() == gTotalCnt && gTrapMsgList.Count() == gTotalCnt)
                { 
                    WritLog("Receive List OverLoad! ");
                }
                
                // Signals the forwarder, and the two counts become the end indexes of its next
                // pass over each list.
                gUpdateTrapFlag = true;
                gUpdateTrapCnt = gTrapMsgList.Count();
                gUpdateTrapCntSe = gTrapMsgListSe.Count();
            }
        }

        /// <summary>
        /// The forwarder sleeps 500 ms between checks, and Abort ends it without waiting for the
        /// running flag to be checked.
        /// </summary>
        public void StopTrapToEvent()
        {
            try
            {
                if (trapToEventThread != null)
                {
                    gTrapToEventRunningFlag = false;
                    trapToEventThread.Abort();
                    gBtnTrapToEventFlag = false;
                }
            }
            catch (Exception e)
            {
                WritLog("Ex1014"+ e.ToString());
            }
        }

        /// <summary>
        /// Each pass forwards gTrapMsgList from gUpdateTrapCntOld up to gUpdateTrapCnt, then does
        /// the same for gTrapMsgListSe with its own counters. A list whose sent count reaches
        /// gTotalCnt is cleared and its counters zeroed under the lock, which lets AddEventMsg fill
        /// it again.
        /// </summary>
        private void TrapToEventServer()
        {
            while (gTrapToEventRunningFlag)
            {
                if (gUpdateTrapFlag)
                {                        
                   // The flag is cleared before sending, so traps that arrive during the pass set
                   // it again and trigger another pass.
                   lock (gTrapMsgLock)
                   {
                       gUpdateTrapFlag = false;
                   }

                   try
                    {
                        // Sends only the entries added since the last pass; for example, with Old
                        // 998 and Cnt 1000 it sends indexes 998 and 999.
                        for (int i = gUpdateTrapCntOld; i < gUpdateTrapCnt; i++)
                        {
                            gUpdateTrapCntNew++;
                            if (gTrapToEventEnableFlag)
                            {
                                try
                                {
                                    String sTemp = SendAlarm_Click(gTrapMsgList[i].IP + ": " + gTrapMsgList[i].Message);

                                    // On a non-SUCCESS reply it signs in again and resends once;
                                    // the retry result is not checked.
                                    if (!sTemp.Equals("SUCCESS"))
                                    {
                                        WritLog("Ex1019" + sTemp);
                                        SignInAg_Click();
                                        SendAlarm_Click(gTrapMsgList[i].IP + ": " + gTrapMsgList[i].Message);
                                    }
                                }
                                catch (Exception e)
                                {
                                    WritLog("Ex1021" + e.ToString());
                                }
                            }
                        }
                        // The next pass starts after the last entry sent in this one.
                        gUpdateTrapCntOld = gUpdateTrapCntNew;
                    }
                   catch (Exception ex)
                   {
                       WritLog("Ex1015" + ex.ToString());
                   }
                   // Do any final work here.
                   finally
                   {
                        lock (gTrapMsgLock)
                        {
                            // Resets only when exactly gTotalCnt entries have been sent, meaning
                            // the list filled up and was fully forwarded; a partly filled list
                            // keeps its counters.
                            if (gUpdateTrapCntNew == gTotalCnt) {
                                gUpdateTrapCntOld = 0;
                                gUpdateTrapCntNew = 0;
                                gUpdateTrapCnt = 0;
                                gTrapMsgList.Clear();
                            }
                        }
                   }

                   try
                   {
                       // Same forwarding steps as for the first list, using gTrapMsgListSe and its
                       // own counters.
                       for (int i = gUpdateTrapCntOldSe; i < gUpdateTrapCntSe; i++)
                       {
                           gUpdateTrapCntNewSe++;
                           if (gTrapToEventEnableFlag)
                           {
                               try
                               {
                                   String sTemp = SendAlarm_Click(gTrapMsgListSe[i].IP + ": " + gTrapMsgListSe[i].Message);

                                   if (!sTemp.Equals("SUCCESS"))
                                   {
                                       WritLog("Ex1022" + sTemp);
                                       SignInAg_Click();
                                       SendAlarm_Click(gTrapMsgListSe[i].IP + ": " + gTrapMsgListSe[i].Message); 
                                   }
                               }
                               catch (Exception e)
                               {
                                   WritLog("Ex1024" + e.ToString());
                               }
                           }
                       }
                       gUpdateTrapCntOldSe = gUpdateTrapCntNewSe;
                   }
                   catch (Exception ex)
                   {
                       WritLog("Ex1016" + ex.ToString());
                   }
                   // Do any final work here.
                   finally
                   {
                       lock (gTrapMsgLock)
                       {
                           // Same reset rule as for the first list: it clears only after gTotalCnt
                           // entries have been sent.
                           if (gUpdateTrapCntNewSe == gTotalCnt) {
                               gUpdateTrapCntOldSe = 0;
                               gUpdateTrapCntNewSe = 0;
                               gUpdateTrapCntSe = 0;
                               gTrapMsgListSe.Clear();
                           }
                       }
                   }
                }

                // Polling interval of the forwarder between update checks.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Callers treat the exact string "SUCCESS" as a delivered alarm and anything else as a
        /// failure text to log.
        /// </summary>
        private String SendAlarm_Click(String Msg) {
            return RequestBuilder.Instance.SendAlarm(Msg);
        }

        /// <summary>
        /// Signs in with the global credentials and logs the returned status under Ex0001 when it
        /// is not SUCCESS.
        /// </summary>
        private void SignIn_Click() 
        {
            String status = RequestBuilder.Instance.SignIn(gUserName, gPassword, gID);
            if (status != "SUCCESS")
            {
                WritLog("Ex0001"+status);
            }
        }

        /// <summary>
        /// Called by the forwarder after a failed send so the single resend can succeed; failures
        /// are logged under Ex1001.
        /// </summary>
        private void SignInAg_Click() 
        {
            String status = RequestBuilder.Instance.SignInAg(gUserName, gPassword, gID); 
            if (status != "SUCCESS")
            {
                WritLog("Ex1001"+status);
            }

        }

        /// <summary>
        /// The initial sign-in from OnStart, which logs both success and failure.
        /// </summary>
        private void btnSignIn_Click()
        {
            String status = RequestBuilder.Instance.SignIn(gUserName, gPassword, gID);
            if (status == "SUCCESS")
            {
                WritLog("Log in SUCCESS");
            }
            else
            {
                WritLog("Log in FAIL" + status);
            }
        }

        /// <summary>
        /// Prefixes gkey with the first eight characters of the string GetMacAddressByDos returns,
        /// and giv with the first four of those. A string shorter than eight characters makes
        /// Substring throw out of OnStart.
        /// </summary>
        private void init_Encrypt()
        {
            string macAddress = new HardwareInfo().GetMacAddressByDos();
            string info_key = macAddress.Substring(0, 8);
            gkey = info_key + gkey;
            giv  = info_key.Substring(0, 4) + giv;
        }

        /// <summary>
        /// Finds the install root from the RootDirectory value under LocalMachine\SOFTWARE and
        /// reads the MSSqlCfg file from its Service\Log folder using gkey and giv. The result is
        /// parsed as JSON, and the last record's fields become the global connection settings. A
        /// missing registry key gives a null from OpenSubKey, and the chained call then throws.
        /// </summary>
        private void get_MySql_Setting()
        {
            //要在 Registry.LocalMachine後面再接OpenSubKey到指定的位置
            string cn_home_path = Registry.LocalMachine.OpenSubKey("SOFTWARE", false).OpenSubKey("TORRINOR", false).OpenSubKey("RenneVex", false).GetValue("RootDirectory").ToString();

            AES enc = new AES();
            string sType = enc.GET_DES_FromFile(cn_home_path + "\\Service\\Log\\" + "MSSqlCfg", gkey, giv);
            // Short or empty content leaves the default connection settings in place.
            if (sType.Length>3)
            {
                gMySqlUserList.Clear();
                gMySqlUserList = JsonConvert.DeserializeObject<List<MySqlSetting>>(sType);
                for (int i = 0; i < gMySqlUserList.Count; i++)
                {
                    gMySqlUserList[i].password = enc.AESDecrypt(gMySqlUserList[i].password_aes, gkey, giv).TrimEnd('\0');
                    serverip = gMySqlUserList[i].serverip;
                    port = gMySqlUserList[i].port;
                    login_type = gMySqlUserList[i].login_type;
                    userid = gMySqlUserList[i].userid;
                    password = gMySqlUserList[i].password;
                }
            }
        }

        /// <summary>
        /// Builds the connection string for the fixed database BELMELIO at serverip. SQL logins are
        /// used only when login_type contains "SQL Server Authentication"; otherwise Windows
        /// integrated security is used. Null fields become empty strings.
        /// </summary>
        private static string BuildConnectionString()
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = serverip ?? "";
            builder.InitialCatalog = "BELMELIO";
            if (login_type.Contains("SQL Server Authentication")) {
                builder.UserID = userid ?? "";
                builder.Password = password ?? "";
            } else {
                builder.IntegratedSecurity = true;
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Reads the V3USER column from the v3_user row where Num is 1; if several rows match, the
        /// last one wins. Open or query errors are logged and an empty string is returned, which
        /// OnStart treats as no users.
        /// </summary>
        private string read_v3userList_From_MySql()
        {
            int nNum = 1;
            String cID = "";

            SqlConnection mySqlConnection = new SqlConnection(BuildConnectionString());
            SqlCommand mySqlCommand = new SqlCommand(@"select V3USER from v3_user where Num = '" + nNum.ToString() + "'", mySqlConnection);

            try
            {
                mySqlConnection.Open();
                SqlDataReader dr = mySqlCommand.ExecuteReader();

                while (dr.Read())
                {
                    cID = dr.GetString(0);
                }
                dr.Close();
            }
            catch (Exception MySqlEx)
            {
                WritLog("Ex1017" + MySqlEx.Message);
            }

            try
            {
                // Closes the connection only if it was opened, since a failed Open leaves it
                // closed.
                if (mySqlConnection.State == System.Data.ConnectionState.Open)
                {
                    mySqlConnection.Close();
                    mySqlConnection = null;
                }
            }
            catch (SqlException MySqlEx)
            {
                WritLog("Ex1018" + MySqlEx.Message);
            }

            return cID;
        }

        /// <summary>
        /// Reads the first column from the user table row where Num is 1, with the same
        /// last-row-wins and empty-on-error behaviour as the v3 user read.
        /// </summary>
        private string read_userList_From_MySql() {
            int nNum = 1;
            String cID = "";

            SqlConnection mySqlConnection = new SqlConnection(BuildConnectionString());
            SqlCommand mySqlCommand = new SqlCommand(@"select ONGUARD_USER from onguard_user where Num = '" + nNum.ToString() + "'", mySqlConnection);

            try
            {
                mySqlConnection.Open();
                SqlDataReader dr = mySqlCommand.ExecuteReader();

                while (dr.Read())
                {
                    cID = dr.GetString(0);
                }
                dr.Close();
            }
            catch (Exception MySqlEx)
            {
                WritLog("Ex1018" + MySqlEx.Message);
            }

            try
            {
                if (mySqlConnection.State == System.Data.ConnectionState.Open)
                {
                    mySqlConnection.Close();
                    mySqlConnection = null;
                }
            }
            catch (SqlException MySqlEx)
            {
                WritLog("Ex1018" + MySqlEx.Message);
            }

            return cID;
        }


        /// <summary>
        /// Reads SNMP_CFG from the snmp_setting row where Num is 1 and uses the value as the trap
        /// port. It returns "162" when no row matches or the query fails.
        /// </summary>
        private string read_SNMPCFG_From_MySql()
        {
            int nNum = 1;
            String cID = "162";

            SqlConnection mySqlConnection = new SqlConnection(BuildConnectionString());
            SqlCommand mySqlCommand = new SqlCommand(@"select SNMP_CFG from snmp_setting where Num = '" + nNum.ToString() + "'", mySqlConnection);

            try
            {
                mySqlConnection.Open();
                SqlDataReader dr = mySqlCommand.ExecuteReader();

                while (dr.Read())
                {
                    cID = dr.GetString(0);
                }
                dr.Close();
            }
            catch (Exception MySqlEx)
            {
                WritLog("Ex1018" + MySqlEx.Message);
            }

            try
            {
                if (mySqlConnection.State == System.Data.ConnectionState.Open)
                {
                    mySqlConnection.Close();
                    mySqlConnection = null;
                }
            }
            catch (SqlException MySqlEx)
            {
                WritLog("Ex1018" + MySqlEx.Message);
            }

            return cID;
        }

        /// <summary>
        /// Disposes components when it exists, then lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name under which the service control manager knows this service.
        /// </summary>
        private void InitializeComponent() {
            ServiceName = "RenneVex";
        }
    }
}
