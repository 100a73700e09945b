/*
 * Builds SNMP request packets with hand-written BER encoding, sends each over its own UDP socket
 * and decodes the first variable binding of the reply. Get makes one GetRequest; Walk repeats
 * GetNextRequest from a root until the answers leave its subtree. Request nests Tlv, Integer and
 * EncodeOid to encode, and Items, DecodeOid and DecodeValue to decode. A timeout or other socket
 * error, or a non-zero error status, gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SNMPAgent.SNMP
{
    /// <summary>
    /// SNMP v1/v2c GetRequest and GetNextRequest over UDP 161, BER encoded.
    /// Version is the device's protocol version: 1 is SNMPv1, anything else v2c.
    /// </summary>
    public static class SnmpClient
    {
        /// <summary>
        /// Receive timeout in milliseconds for each request, shared by all callers.
        /// </summary>
        public static int Timeout = 1000;

        private const byte GetRequest = 0xA0;
        private const byte GetNextRequest = 0xA1;

        /// <summary>
        /// The value at oid, or null when the device does not answer or has no such object.
        /// </summary>
        public static string Get(string ip, string community, int version, string oid)
        {
            var answer = Request(ip, community, version, GetRequest, oid);
            return answer?.value;
        }

        /// <summary>
        /// Every (oid, value) pair under root, in the device's order.
        /// </summary>
        public static List<KeyValuePair<string, string>> Walk(string ip, string community, int version, string root)
        {
            var result = new List<KeyValuePair<string, string>>();
            // Normalised to one leading dot so it compares with the dotted OIDs that DecodeOid
            // returns.
            root = "." + root.Trim('.');
            string oid = root;
            while (true)
            {
                var answer = Request(ip, community, version, GetNextRequest, oid);
                // The prefix includes a trailing dot, so root .1.2.3 stops at .1.2.30 instead of
                // taking it as a child.
                if (answer == null || answer.Value.value == null || !answer.Value.oid.StartsWith(root + "."))
                    return result;
                oid = answer.Value.oid;
                result.Add(new KeyValuePair<string, string>(oid, answer.Value.value));
            }
        }

        private static (string oid, string value)? Request(string ip, string community, int version, byte pduType, string oid)
        {
            // Message, binding list and binding are nested SEQUENCEs around the request PDU;
            // SNMPv1 is sent as version 0 and v2c as 1, error status and index are zero, and the
            // value is an ASN.1 NULL.
            byte[] message = Tlv(0x30, Integer(version == 1 ? 0 : 1), Tlv(0x04, Encoding.UTF8.GetBytes(community)),
                Tlv(pduType, Integer(Random.Shared.Next(1, int.MaxValue)), Integer(0), Integer(0),
                    Tlv(0x30, Tlv(0x30, Tlv(0x06, EncodeOid(oid)), new byte[] { 0x05, 0x00 }))));
            using (UdpClient udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = Timeout;
                try
                {
                    // Port 161 is the standard SNMP agent port.
                    udp.Send(message, message.Length, ip, 161);
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = udp.Receive(ref remote);
                    // Unwraps the message, then its third item, the PDU, whose items are request
                    // id, error status, error index and bindings.
                    var pdu = Items(Items(Items(data)[0].value)[2].value);
                    if (pdu[1].value.Any(b => b != 0))
                        return null; // error-status, e.g. noSuchName of SNMPv1
                    var varBind = Items(Items(pdu[3].value)[0].value);
                    // Only the first binding is read, since each request sends one.
                    return (DecodeOid(varBind[0].value), DecodeValue(varBind[1].tag, varBind[1].value));
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(p => p).ToArray();
            int length = content.Length;
            // Short form below 128, else 0x81 or 0x82 followed by one or two length bytes, e.g.
            // 200 becomes 81 C8.
            byte[] lengthBytes = length < 0x80 ? new[] { (byte)length }
                : length < 0x100 ? new byte[] { 0x81, (byte)length }
                : new byte[] { 0x82, (byte)(length >> 8), (byte)length };
            return new[] { tag }.Concat(lengthBytes).Concat(content).ToArray();
        }

        private static byte[] Integer(int value)
        {
            // Minimal signed big-endian bytes, e.g. 0 gives 02 01 00 and 200 gives 02 02 00 C8.
            return Tlv(0x02, new BigInteger(value).ToByteArray(false, true));
        }

        private static byte[] EncodeOid(string oid)
        {
            uint[] numbers = oid.Trim('.').Split('.').Select(uint.Parse).ToArray();
            // The first two arcs share one byte as first*40+second, e.g. 1.3 gives 0x2B.
            List<byte> bytes = new List<byte> { (byte)(numbers[0] * 40 + numbers[1]) };
            foreach (uint number in numbers.Skip(2))
            {
                List<byte> chunk = new List<byte> { (byte)(number & 0x7F) };
                // Later arcs are base-128 with the high bit set on every byte but the last, e.g.
                // 300 gives 82 2C.
                for (uint rest = number >> 7; rest > 0; rest >>= 7)
                    chunk.Insert(0, (byte)(rest & 0x7F | 0x80));
                bytes.AddRange(chunk);
            }
            return bytes.ToArray();
        }

        private static string DecodeOid(byte[] bytes)
        {
            // Reverses the first-byte rule, e.g. 0x2B gives .1.3.
            StringBuilder oid = new StringBuilder("." + bytes[0] / 40 + "." + bytes[0] % 40);
            ulong number = 0;
            foreach (byte b in bytes.Skip(1))
            {
                number = number << 7 | (byte)(b & 0x7F);
                // A byte below 0x80 ends an arc.
                if (b < 0x80)
                {
                    oid.Append('.').Append(number);
                    number = 0;
                }
            }
            return oid.ToString();
        }

        /// <summary>
        /// NULL, noSuchObject, noSuchInstance and endOfMibView give null.
        /// </summary>
        private static string DecodeValue(byte tag, byte[] value)
        {
            switch (tag)
            {
                case 0x02: // INTEGER
                    // INTEGER is signed big-endian; the counter types below are read unsigned.
                    return new BigInteger(value, false, true).ToString();
                case 0x04: // OCTET STRING
                    return Encoding.UTF8.GetString(value);
                case 0x06: // OBJECT IDENTIFIER
                    return DecodeOid(value);
                case 0x40: // IpAddress
                    return string.Join(".", value);
                case 0x41: // Counter32
                case 0x42: // Gauge32
                case 0x43: // TimeTicks
                case 0x46: // Counter64
                    return new BigInteger(value, true, true).ToString();
                default:
                    return null;
            }
        }

        private static List<(byte tag, byte[] value)> Items(byte[] data)
        {
            var items = new List<(byte tag, byte[] value)>();
            int position = 0;
            while (position < data.Length)
            {
                byte tag = data[position++];
                int length = data[position++];
                if (length > 0x80)
                {
                    // Long-form length: the low seven bits count the following length bytes, e.g.
                    // 82 01 F4 gives 500.
                    int count = length & 0x7F;
                    length = 0;
                    for (int i = 0; i < count; i++)
                        length = length << 8 | data[position++];
                }
                items.Add((tag, data.Skip(position).Take(length).ToArray()));
                position += length;
            }
            return items;
        }
    }
}
