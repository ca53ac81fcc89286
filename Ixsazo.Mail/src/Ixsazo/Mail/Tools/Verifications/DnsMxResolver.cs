using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Ixsazo.Mail.Tools.Verifications
{
    /// <summary>
    /// Pure-BCL (no third-party DLLs) MX resolver that:
    /// 1) queries the given DNS servers, or well-known public resolvers (1.1.1.1, 8.8.8.8, 9.9.9.9), over UDP,
    /// 2) falls back to a system host lookup of the domain itself,
    /// 3) returns the MX host names ordered by priority.
    /// </summary>
    public static class DnsMxResolver
    {
        /// <summary>
        /// Servers are tried in this order. Each one is used only when the caller supplies no
        /// servers or an empty array.
        /// </summary>
        private static readonly string[] DefaultPublicDns =
        [
            "1.1.1.1",
            "8.8.8.8",
            "9.9.9.9"
        ];

        /// <summary>
        /// Resolves MX records for the specified domain using the given DNS servers or the default public ones.
        /// If no MX record is found but the domain itself resolves, returns the domain.
        /// Returns an empty array otherwise.
        /// </summary>
        public static string[] ResolveMxRecords(string domain, string[]? customDnsServers = null, int timeoutMs = 4000)
        {
            if (string.IsNullOrWhiteSpace(domain)) return [];

            // A trailing root dot is removed, so "example.org." and "example.org" are queried the
            // same way.
            domain = domain.Trim().TrimEnd('.');

            if (domain.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase)
             || domain.EndsWith(".example", StringComparison.OrdinalIgnoreCase)
             || domain.EndsWith(".test", StringComparison.OrdinalIgnoreCase)
             || domain.StartsWith("-", StringComparison.OrdinalIgnoreCase))
                return Array.Empty<string>();

            // The first server that returns at least one MX answer ends the loop. Timeouts, parse
            // failures and empty answers all move on to the next server.
            foreach (var server in (customDnsServers?.Length > 0) ? customDnsServers : DefaultPublicDns)
            {
                try
                {
                    // A timeout of zero or less is replaced by 3000 ms.
                    var records = ResolveMxRecordsWithDns(domain, server, timeoutMs > 0 ? timeoutMs : 3000);
                    if (records != null && records.Count > 0)
                    {
                        // Results are sorted by preference (lower first), and repeated host names
                        // are removed ignoring case, keeping the first occurrence.
                        return records
                            .OrderBy(r => r.Priority)
                            .Select(r => r.Host)
                            .Where(e => !string.IsNullOrEmpty(e))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToArray();
                    }
                }
                catch
                {
                    // Ignore DNS errors and continue to next server.
                }
            }

            try
            {
                // When no server yields MX records, a domain that resolves to any address is
                // returned as its own mail host.
                var ips = System.Net.Dns.GetHostAddresses(domain);
                if (ips != null && ips.Length > 0) return [domain];
            }
            catch
            {
                // Ignore system DNS errors.
            }

            return [];
        }

        // ----- BCL DNS query implementation -----

        private class MxRecord
        {
            public ushort Priority { get; set; }

            public string Host { get; set; } = string.Empty;
        }

        private static List<MxRecord> ResolveMxRecordsWithDns(string domain, string dnsServer, int timeoutMs)
        {
            List<MxRecord> results = [];
            var packet = BuildDnsMxQuery(domain, out ushort txId);

            using var udp = new UdpClient();
            // Receive throws once the timeout passes. The caller's catch then moves on to the next
            // server.
            udp.Client!.ReceiveTimeout = timeoutMs;
            udp.Client.SendTimeout = timeoutMs;

            var endpoint = new IPEndPoint(IPAddress.Parse(dnsServer), 53);
            udp.Send(packet, packet.Length, endpoint);

            var remote = new IPEndPoint(IPAddress.Any, 0);
            var resp = udp.Receive(ref remote);

            if (resp.Length < 12) return results;
            // A reply whose ID differs from the query's random ID is treated as having no records.
            if ((ushort)((resp[0] << 8) | resp[1]) != txId) return results;

            ushort flags = (ushort)((resp[2] << 8) | resp[3]);
            // RCODE stored in lower 4 bits
            if ((flags & 0x0F) != 0)
                return results; // DNS error

            ushort qdCount = (ushort)((resp[4] << 8) | resp[5]);
            ushort anCount = (ushort)((resp[6] << 8) | resp[7]);

            int offset = 12;

            // Skip questions
            for (int i = 0; i < qdCount; i++)
            {
                // Each question entry ends with 4 fixed bytes after its name.
                offset = SkipName(resp, offset);
                offset += 4; // QTYPE + QCLASS
            }

            // Parse answers
            for (int i = 0; i < anCount && offset < resp.Length; i++)
            {
                offset = SkipName(resp, offset);

                // Each answer needs 10 more bytes for type, class, TTL and RDLENGTH. A truncated
                // reply stops parsing and keeps the records already read.
                if (offset + 10 > resp.Length)
                    break;

                ushort type = (ushort)((resp[offset] << 8) | resp[offset + 1]);
                ushort rdLength = (ushort)((resp[offset + 8] << 8) | resp[offset + 9]);

                offset += 10; // TYPE + CLASS + TTL + RDLENGTH

                // Only type 15 (MX) records are kept. Other types, such as CNAME, are skipped
                // using their RDLENGTH.
                if (type == 15 && (offset + rdLength) <= resp.Length)
                {
                    // MX record: 2-byte preference + domain name
                    ushort pref = (ushort)((resp[offset] << 8) | resp[offset + 1]);
                    string exchange = ReadDnsName(resp, offset + 2, out _);
                    results.Add(new MxRecord { Priority = pref, Host = exchange });
                }

                offset += rdLength;
            }

            return results;
        }

        private static byte[] BuildDnsMxQuery(string domain, out ushort transactionId)
        {
            using var ms = new System.IO.MemoryStream();
            using var bw = new System.IO.BinaryWriter(ms);
            // The ID is drawn from 1 to 65534, because the upper bound is exclusive. It never
            // equals 0.
            transactionId = (ushort)RandomNumberGenerator.GetInt32(1, ushort.MaxValue);

            // Header
            bw.Write(IPAddress.HostToNetworkOrder((short)transactionId));
            bw.Write(IPAddress.HostToNetworkOrder((short)0x0100)); // standard query, recursion desired
            bw.Write(IPAddress.HostToNetworkOrder((short)1));      // 1 question
            bw.Write(IPAddress.HostToNetworkOrder((short)0));      // 0 answers
            bw.Write(IPAddress.HostToNetworkOrder((short)0));      // authority
            bw.Write(IPAddress.HostToNetworkOrder((short)0));      // additional

            // QNAME
            foreach (var label in domain.Split('.'))
            {
                // Each label is written with a 1-byte length prefix, so "mail.example.org" encodes
                // as 4 mail 7 example 3 org 0.
                var bytes = Encoding.ASCII.GetBytes(label);
                bw.Write((byte)bytes.Length);
                bw.Write(bytes);
            }
            bw.Write((byte)0); // end of name

            // QTYPE = MX (15), QCLASS = IN (1)
            bw.Write(IPAddress.HostToNetworkOrder((short)15));
            bw.Write(IPAddress.HostToNetworkOrder((short)1));

            return ms.ToArray();
        }

        // Skip a name in the message, handling compression (0xC0).
        private static int SkipName(byte[] msg, int offset)
        {
            while (offset < msg.Length)
            {
                byte len = msg[offset];
                if (len == 0)
                {
                    return offset + 1;
                }

                // The top two bits set mark a compression pointer. It always occupies 2 bytes and
                // ends the name.
                if ((len & 0xC0) == 0xC0)
                {
                    // Pointer: 2 bytes
                    return offset + 2;
                }

                offset += 1 + len;
            }
            return offset;
        }

        // Read a DNS name, handling compression.
        private static string ReadDnsName(byte[] msg, int offset, out int newOffset)
        {
            StringBuilder sb = new();
            bool consumed = false;
            newOffset = offset;
            int segmentStart = offset;

            while (offset < msg.Length)
            {
                byte len = msg[offset];

                if (len == 0)
                {
                    if (consumed)
                        break;
                    newOffset = offset + 1;
                    break;
                }

                if ((len & 0xC0) == 0xC0)
                {
                    // Compression pointer
                    if (offset + 1 >= msg.Length)
                        break;

                    // The 14-bit target offset combines the low 6 bits of this byte with the next
                    // byte, so C0 0C points to offset 12.
                    int ptr = ((len & 0x3F) << 8) | msg[offset + 1];
                    if (!consumed)
                    {
                        // newOffset is set only at the first pointer, because the name ends there
                        // in the original byte stream, whatever the pointer leads to.
                        newOffset = offset + 2;
                        consumed = true;
                    }

                    // A pointer must refer to an earlier part of the message than the segment being read.
                    if (ptr >= segmentStart)
                        break;

                    // Each jump must go strictly backward. That forces the chain to end and
                    // prevents endless pointer loops.
                    segmentStart = ptr;
                    offset = ptr;
                }
                else
                {
                    offset++;
                    // A label that would run past the end of the message stops reading. The name
                    // read so far is still returned.
                    if (offset + len > msg.Length)
                        break;

                    if (sb.Length > 0)
                        sb.Append('.');

                    sb.Append(Encoding.ASCII.GetString(msg, offset, len));
                    offset += len;
                }
            }

            if (!consumed)
                newOffset = offset;

            return sb.ToString();
        }
    }
}
