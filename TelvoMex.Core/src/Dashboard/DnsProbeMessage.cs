using System;
using System.IO;
using System.Text;

namespace TelvoMex.Core.Dashboard
{
    /// <summary>
    /// The outcome of reading one DNS reply to the dashboard's UDP 53 probe.
    /// </summary>
    /// <remarks>
    /// <see cref="IsAnswer"/> is true only for a genuine reply to the query
    /// this build sent — the proof that the server is resolving anything at
    /// all. <see cref="Status"/> is the plain-language verdict;
    /// <see cref="Answer"/> ("google.com → &lt;address&gt;") carries the
    /// resolved address when there is one.
    /// </remarks>
    public sealed record DnsProbeReading(bool IsAnswer, string Status, string Answer);

    /// <summary>
    /// Builds and reads the dashboard's DNS-service probe: one UDP datagram
    /// asking the server for <see cref="QueryName"/>'s address — a normal
    /// recursive A query.
    /// </summary>
    /// <remarks>
    /// A TCP connect to port 53 proves the port is open and nothing more.
    /// This probe proves the service is answering questions — so an empty
    /// reply or a refused name is understood precisely (NXDOMAIN / REFUSED /
    /// NOERROR-with-nothing), not inferred from the resolver being "alive".
    ///
    /// A hand-built datagram and reply reader with no IO. The flags word this
    /// emits, 0x0100, is recursion requested, opcode 0, nothing else set.
    /// </remarks>
    public static class DnsProbeMessage
    {
        /// <summary>The name every probe asks the server to resolve — exactly as typed, with no trailing dot.</summary>
        public const string QueryName = "google.com";

        /// <summary>
        /// Builds a minimal DNS query: header, the name once, an A / IN question.
        /// </summary>
        /// <param name="name">The name to resolve, labels joined with dots.</param>
        /// <param name="transactionId">The 16-bit ID the matching reply must echo.</param>
        public static byte[] BuildQuery(string name, ushort transactionId)
        {
            using var bytes = new MemoryStream();
            // The ID goes out big-endian, high byte first: 0x1234 is written as 0x12 then 0x34.
            // Read compares it the same way.
            bytes.WriteByte((byte)(transactionId >> 8));
            bytes.WriteByte((byte)(transactionId & 0xFF));
            bytes.Write(new byte[] { 0x01, 0x00 });                 // flags: recursion desired; opcode 0
            bytes.Write(new byte[] { 0x00, 0x01 });                 // one question
            bytes.Write(new byte[] { 0, 0, 0, 0, 0, 0 });           // no answer / authority / additional records

            // Each label is written as one length byte and then its ASCII bytes. "ab.c" becomes 2
            // 'a' 'b' 1 'c', and the zero byte below ends the name.
            foreach (string label in name.Split('.'))
            {
                bytes.WriteByte((byte)label.Length);
                bytes.Write(Encoding.ASCII.GetBytes(label));
            }
            bytes.WriteByte(0);                                     // end of the name
            bytes.Write(new byte[] { 0x00, 0x01, 0x00, 0x01 });     // QTYPE A (1), QCLASS IN (1)
            return bytes.ToArray();
        }

        /// <summary>
        /// Decodes a reply datagram. A reply too short for a header or not
        /// answering this query is reported as "not an answer to this query".
        /// </summary>
        /// <param name="reply">The datagram read off the socket.</param>
        /// <param name="transactionId">The ID this build sent — a reply that does not echo it answers some other query and is ignored.</param>
        /// <param name="queryName">The name that was asked — shown in the detail line, exactly as typed.</param>
        public static DnsProbeReading Read(ReadOnlySpan<byte> reply, ushort transactionId, string queryName)
        {
            // Header: ID, flags, QDCOUNT, ANCOUNT, NSCOUNT, ARCOUNT — twelve bytes.
            if (reply.Length < 12)
                return new DnsProbeReading(IsAnswer: false, Status: "Not a DNS reply (too short)",
                                           Answer: "");

            // Header fields are big-endian 16-bit words. Bytes 0x81 0x83 give flags 0x8183: QR is
            // set and the response code is 3.
            int replyId = (reply[0] << 8) | reply[1];
            int flags = (reply[2] << 8) | reply[3];
            bool isReply = (flags & 0x8000) != 0;                   // QR bit: a reply, not a stray query
            bool authoritative = (flags & 0x0400) != 0;             // AA bit: the zone's own server answered
            // The response code is the low four bits of the flags word.
            int rcode = flags & 0x0F;
            int answerCount = (reply[6] << 8) | reply[7];

            // The ID and QR are checked before the response code. A stray packet's error code is
            // never reported as this server's verdict.
            if (replyId != transactionId || !isReply)
                return new DnsProbeReading(IsAnswer: false, Status: "Not a reply to this query",
                                           Answer: "");

            switch (rcode)
            {
                case 0:     // NOERROR
                    // NOERROR with no records still proves the server resolved the query, so
                    // IsAnswer stays true.
                    if (answerCount == 0)
                        return new DnsProbeReading(IsAnswer: true, Status: "No records (NOERROR)",
                                                   Answer: "");

                    // This can still be null when answerCount is above zero, for example with a
                    // CNAME-only answer. The text then says so instead of showing an address.
                    string? address = FirstARecord(reply);
                    string status = authoritative ? "OK — authoritative answer" : "OK — recursive answer";
                    return new DnsProbeReading(
                        IsAnswer: true,
                        Status: status,
                        Answer: $"{queryName} → {address ?? "no A record in the answer"}");

                case 2:     // SERVFAIL
                    return new DnsProbeReading(IsAnswer: true, Status: "SERVFAIL — the server could not answer",
                                               Answer: "");
                case 3:     // NXDOMAIN
                    return new DnsProbeReading(IsAnswer: true, Status: "NXDOMAIN — the name does not exist",
                                               Answer: "");
                case 5:     // REFUSED
                    return new DnsProbeReading(IsAnswer: true, Status: "REFUSED — the server refused the query",
                                               Answer: "");
                default:
                    return new DnsProbeReading(IsAnswer: true, Status: $"Error (DNS response code {rcode})",
                                               Answer: "");
            }
        }

        /// <summary>
        /// The dotted-quad of the reply's first A record — walks the records
        /// one after another, stepping over each owner name with
        /// <see cref="SkipName"/>. Null when nothing answers as an A record:
        /// CNAME-only chains and empty sections are real replies, not
        /// protocol errors.
        /// </summary>
        /// <param name="reply">The datagram being read.</param>
        internal static string? FirstARecord(ReadOnlySpan<byte> reply)
        {
            try
            {
                // Records start right after the fixed twelve-byte header.
                int offset = 12;

                // Question section first: its name is built the same way as
                // the queried name, so the same skip applies. The walk below
                // follows whatever question count the packet claims.
                int questionCount = (reply[4] << 8) | reply[5];
                for (int q = 0; q < questionCount; q++)
                {
                    offset = SkipName(reply, offset);
                    offset += 4;                                    // QTYPE + QCLASS
                }

                // Answer records: owner name, TYPE, CLASS, TTL, RDLENGTH, RDATA.
                int answerCount = (reply[6] << 8) | reply[7];
                for (int i = 0; i < answerCount; i++)
                {
                    offset = SkipName(reply, offset);
                    // The fixed part after the owner name is ten bytes: TYPE 2, CLASS 2, TTL 4 and
                    // RDLENGTH 2. That is why RDLENGTH sits at offset + 8.
                    if (offset + 10 > reply.Length)
                        return null;

                    int type = (reply[offset] << 8) | reply[offset + 1];
                    int rdLength = (reply[offset + 8] << 8) | reply[offset + 9];
                    offset += 10;
                    // RDATA must fit inside the datagram before any of it is read or skipped.
                    if (offset + rdLength > reply.Length)
                        return null;

                    if (type == 1 && rdLength == 4)                 // A: an IPv4 address — exactly four bytes
                        return $"{reply[offset]}.{reply[offset + 1]}.{reply[offset + 2]}.{reply[offset + 3]}";

                    offset += rdLength;                             // CNAME / NS / MX / unknown — not the answer here
                }

                return null;
            }
            catch (IndexOutOfRangeException)
            {
                // SkipName can run past the end of a short or malformed packet. The span indexer
                // then throws here, and that is treated as no A record.
                return null;                                        // a record outgrew the datagram — this reply carries no A
            }
        }

        /// <summary>
        /// Steps past a domain name in RFC 1035 form — labels, or the two-byte
        /// compression pointer that ends a name. Pointers are never followed,
        /// only stepped over.
        /// </summary>
        /// <returns>The offset of the first byte after the name.</returns>
        private static int SkipName(ReadOnlySpan<byte> reply, int offset)
        {
            while (true)
            {
                byte length = reply[offset];
                // A zero length byte is the root label, which ends an uncompressed name.
                if (length == 0)
                    return offset + 1;
                // Top two bits 11 mark a two-byte compression pointer, such as 0xC00C for offset
                // 12. It always ends the name, so only its two bytes are stepped over.
                if ((length & 0xC0) == 0xC0)
                    return offset + 2;
                // Skips the length byte and then the label's bytes.
                offset += length + 1;
            }
        }
    }

    /// <summary>
    /// The outcome of one DNS-service probe.
    /// </summary>
    public sealed record DnsServerProbeResult
    {
        public required DnsServerProbeVerdict Verdict { get; init; }
        public          double                RoundTripMs { get; init; }
        /// <summary>
        /// Only NoAnswer sets TimeoutMs. Every other verdict leaves it at zero.
        /// </summary>
        public          int                   TimeoutMs   { get; init; }
        public          string                Reason      { get; init; } = string.Empty;

        public static DnsServerProbeResult Answered(double roundTripMs) =>
            new() { Verdict = DnsServerProbeVerdict.Answered, RoundTripMs = roundTripMs };

        /// <summary>
        /// A null detail becomes an empty Reason, so Describe leaves out the parentheses.
        /// </summary>
        public static DnsServerProbeResult NoAnswer(int timeoutMs, string? detail = null) =>
            new() { Verdict = DnsServerProbeVerdict.NoAnswer, TimeoutMs = timeoutMs,
                    Reason = detail ?? string.Empty };

        public static DnsServerProbeResult NotChecked(string reason) =>
            new() { Verdict = DnsServerProbeVerdict.NotChecked, Reason = reason };

        /// <summary>The one-line summary of the probe.</summary>
        public string Describe() => Verdict switch
        {
            DnsServerProbeVerdict.Answered => $"Answered in {RoundTripMs:F0} ms",
            DnsServerProbeVerdict.NoAnswer => Reason.Length > 0
                ? $"No answer within {TimeoutMs} ms ({Reason})"
                : $"No answer within {TimeoutMs} ms",
            _ => "Not checked — " + Reason,
        };
    }
}
