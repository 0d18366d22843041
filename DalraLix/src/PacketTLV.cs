/*
 * Builds and parses UDP payloads made of type-length-value records: one type byte, one length
 * byte, then that many data bytes. Parsing fills RealWoWData, keyed by record type. It then takes
 * the packet type from the text of the PKT_TYPE record, which PKT_TYPEHelper maps to the enum by
 * position in its name table. The create methods go the other way: they write an OrderedDictionary
 * into UdpPacket in insertion order and keep it as RealWoWData. TLS_TYPE NONE stands for any
 * unknown type byte.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;

namespace DalraLix
{
    public static class TLS_TYPEHelper
    {
        /// <summary>
        /// Any byte that is not a defined TLS_TYPE value comes back as NONE, which parseTLV treats
        /// as an illegal record.
        /// </summary>
        public static TLS_TYPE fromValue(byte v)
        {
            if (Enum.IsDefined(typeof(TLS_TYPE), v))
            {
                return (TLS_TYPE)v;
            }
            return TLS_TYPE.NONE;
        }
    }

    public static class PKT_TYPEHelper 
    {
        /// <summary>
        /// The position in this array is the numeric PKT_TYPE value, so toValue and fromValue
        /// depend on the enum and this array staying in the same order.
        /// </summary>
        public static string[] values = 
        {
            "NONE",            /*00*/
            "REQ01",           /*01*/
            "REQ02",           /*02*/
            "RES01",           /*03*/
            "RES02",           /*04*/
            "INF01",           /*05*/
            "INF02",           /*06*/
        };

        public static string toValue(this PKT_TYPE t) {
            // A PKT_TYPE whose value lies past the end of values throws IndexOutOfRangeException
            // here.
            return PKT_TYPEHelper.values[(int)t];
        }
        public static PKT_TYPE fromValue(string v)
        {
            // The match is exact and case-sensitive; a null, empty or unknown name falls through
            // to NONE.
            for (int i=0; i<values.Length; i++)
            {
                if (v == values[i])
                {
                    return (PKT_TYPE)i;
                }
            }
            return PKT_TYPE.NONE;
        }
    }

    /*UDP Packetの中身 TLVの解析や作成用*/
    class PacketTLV
    {
        private PKT_TYPE mPktType;

        public byte[] UdpPacket = null;

        private static void Log(string fmt, params object[] args)
        {
            Program.Log(string.Format(fmt, args));
        }

        public string getStringRealWoWData(TLS_TYPE t) {
            // The OrderedDictionary indexer yields null for a missing key, so an absent record
            // reads as an empty string.
            byte[] d = (byte[])RealWoWData[t];
            if (d == null)
            {
                return "";
            }
            return System.Text.Encoding.UTF8.GetString(d);
        }

        public PKT_TYPE getType()
        {
            return this.mPktType;
        }

        /* データの保持 */
        public OrderedDictionary RealWoWData = new OrderedDictionary();

        public PacketTLV()
        {
        }
        public PacketTLV(byte[] udpPacket)
        {
            // The parse result is dropped, so callers learn the outcome only from getType and
            // RealWoWData.
            parseTLV(udpPacket);
        }

        /// <summary>
        /// UDPパケット自体をパースしてデータを保存。
        /// 保存するのは[PKT_TYPE][id・key等]の格納
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        private bool parseTLV(byte[] buf)
        {
            Log("pkt data: [{0}]", string.Join(", ", buf));

            OrderedDictionary rest = new OrderedDictionary();

            bool ret = false;
            int i=0;
            // Stopping one byte short ensures a size byte follows each type byte, and a lone
            // trailing byte is never read. An empty buffer gives len -1, so nothing is parsed and
            // the type becomes NONE.
            int len = buf.Length - 1;
            while (i < len)
            { 
                TLS_TYPE t = TLS_TYPEHelper.fromValue(buf[i]);
                if (t != TLS_TYPE.NONE)
                {
                    /* read data: [type][size][data]*/
                    i++;
                    int size = buf[i];
                    // Example: buf = [t, 3, a, b, c] gives i = 1 and size = 3. Since 1 + 3 = 4 <
                    // 5, three bytes are copied from index 2 and i ends at 5. A size of 4 would
                    // fail, since 5 is not below 5.
                    if (i + size < buf.Length)
                    {
                        i++;
                        byte[] b = new byte[size];
                        Array.Copy(buf, i, b, 0, size);
                        if (rest[t] != null)
                        {
                            Log("TLS Many Times:[{0}] type={1}", i, t);
                        }
                        // A repeated type replaces the earlier value and keeps the key's original
                        // position.
                        rest[t] = b;
                        i += size;
                        ret = true;
                        continue;
                    }
                    else
                    {
                        Log("TLS Err size:[{0}] s={1} >= {2}", i, size, buf.Length);
                        ret = false;
                        break;
                    }
                }
                else {
                    Log("TLS format Illegal:[{0}] = {1}", i, buf[i]);
                    ret = false;
                    break;
                }
            }

            // These are stored even when parsing stops early, so RealWoWData then holds only the
            // records read before the error.
            this.UdpPacket = buf;
            this.RealWoWData = rest;

            if (ret == false)
            {
                this.mPktType = PKT_TYPE.NONE;
                return ret;
            }

            /* check log */
            {
                string s = "";
                foreach (DictionaryEntry pair in rest)
                { 
                    TLS_TYPE t = TLS_TYPEHelper.fromValue((byte)pair.Key);
                    byte[] b = (byte[])pair.Value;
                    s += t.ToString() + ": " + System.Text.Encoding.UTF8.GetString(b) + " / ";
                }
                Log("RealWoWData={0}", s);
            }


            string v = getStringRealWoWData(TLS_TYPE.PKT_TYPE);
            // mPktType is set here, before the checks below, so getType reports the parsed type
            // even when this method returns false for it.
            this.mPktType = PKT_TYPEHelper.fromValue(v);

            switch (this.mPktType)
            {
                // Only a registration response with non-empty ID and KEY records yields true, and
                // each missing record is logged.
                case PKT_TYPE.RealWoWRegRes:
                    {
                        string id = getStringRealWoWData(TLS_TYPE.ID);
                        if (id == "")
                        {
                            Log("Not found ID");
                            ret = false;
                        }
                        string key = getStringRealWoWData(TLS_TYPE.KEY);
                        if (key == "")
                        {
                            Log("Not found Key");
                            ret = false;
                        }
                    }
                    break;
                default:
                    ret = false;
                    Log("NONE = {0}", v);
                    break;
            }
            return ret;
        }

        /// <summary>
        /// A value longer than 255 bytes gets its length byte truncated by the cast, so 300 becomes
        /// 44 while all 300 bytes are still written. A value that is not a byte[] throws
        /// InvalidCastException, which is caught and returns false.
        /// </summary>
        private bool createUDP(OrderedDictionary data) {
            try {
                using (MemoryStream ms = new MemoryStream())
                {
                    foreach (DictionaryEntry pair in data)
                    {
                        TLS_TYPE t = TLS_TYPEHelper.fromValue((byte)pair.Key);
                        byte[] b = (byte[])pair.Value;
                        ms.WriteByte((byte)t);
                        ms.WriteByte((byte)b.Length);
                        ms.Write(b, 0, b.Length);
                    }
                    this.UdpPacket = ms.ToArray();
                    Log("createUDP : [{0}]", string.Join(", ", this.UdpPacket));
                    return true;
                }
            }
            catch (Exception e) {
                Log("createUDP Exception {0}:{1}", e, e.Message);
            }
            return false;
        }

        public bool createRegReq(string id)
        {
            OrderedDictionary sends = new OrderedDictionary();
            sends[TLS_TYPE.PKT_TYPE] = Encoding.ASCII.GetBytes(PKT_TYPEHelper.toValue(PKT_TYPE.RealWoWRegReq));
            // Encoding.ASCII turns each non-ASCII character into '?'. A null id throws
            // ArgumentNullException here, outside createUDP's try.
            sends[TLS_TYPE.ID] = Encoding.ASCII.GetBytes(id);

            bool ret = createUDP(sends);
            if (ret)
            {
                // RealWoWレスポンス
                this.mPktType = PKT_TYPE.RealWoWRegRes;
                // On success, RealWoWData becomes the sent records, so getStringRealWoWData can
                // read back the ID.
                this.RealWoWData = sends;
            }
            else
            {
                Log("createRegReq err createUDP");
            }
            return ret;
        }

        public bool createKAP(string id, string key)
        {
            OrderedDictionary sends = new OrderedDictionary();
            sends[TLS_TYPE.PKT_TYPE] = Encoding.ASCII.GetBytes(PKT_TYPEHelper.toValue(PKT_TYPE.RealWoWKAP));
            sends[TLS_TYPE.ID] = Encoding.ASCII.GetBytes(id);
            // The records go out in insertion order: PKT_TYPE, then ID, then KEY.
            sends[TLS_TYPE.KEY] = Encoding.ASCII.GetBytes(key);

            bool ret = createUDP(sends);
            if (ret)
            {
                // RealWoWレスポンス
                this.mPktType = PKT_TYPE.RealWoWWP;
                this.RealWoWData = sends;
            }
            else
            {
                Log("createKAP err createUDP");
            }
            return ret;
        }
       
        public bool createWoL(string id)
        {
            OrderedDictionary sends = new OrderedDictionary();
            /* WoL送信先 (WP) */
            sends[TLS_TYPE.PKT_TYPE] = Encoding.ASCII.GetBytes(PKT_TYPEHelper.toValue(PKT_TYPE.RealWoWWP));
            sends[TLS_TYPE.ID] = Encoding.ASCII.GetBytes(id);

            // Uses the same framing as createRegReq, with only PKT_TYPE and ID records.
            bool ret = createUDP(sends);
            if (ret)
            {
                // WP
                this.mPktType = PKT_TYPE.RealWoWWP;
                this.RealWoWData = sends;
            }
            else
            {
                Log("createWoL err createUDP");
            }
            return ret;
        }


    }//PacketTLV
}
