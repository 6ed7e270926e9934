/*
 * Tests the mDNS code that advertises the spooler as an IPP printer. It covers building and
 * round-tripping the announcement records, rejecting damaged packets, probing for the service
 * name, and answering queries. Opt, Recs and Ann are built once and shared. Recs feeds both the
 * probing and the responder, and Ann also serves as an incoming packet that carries this host's
 * own records.
 */
using System.Net;
using Wellavik.PDFTools.Mdns;
using T = Wellavik.PDFTools.Mdns.DnsRecordType;

namespace Wellavik.PDFTools.Spooler.Tests;

public class MdnsTests
{
    const string Name = "Wellavik PDF._ipp._tcp.local";
    static readonly IppServiceAnnouncementOptions Opt = new("Wellavik PDF", "pc", IPAddress.Parse("10.1.2.3"),
        5199, "ipp/print", ["application/pdf", "image/urf"], "W8", "Wellavik", null, null, null, true, false, false, 120);
    static readonly IReadOnlyList<DnsRecord> Recs = IppServiceAnnouncement.BuildRecords(Opt);
    static readonly DnsMessage Ann = IppServiceAnnouncement.Build(Opt);

    [Fact]
    public void AnnouncementRoundTrips()
    {
        var a = DnsMessageReader.Read(DnsMessageWriter.Write(Ann)).Answers;
        Assert.Equal(["_ipp._tcp.local", Name, Name, "pc.local"], a.Select(r => r.Name));
        Assert.Equal([T.Ptr, T.Srv, T.Txt, T.A], a.Select(r => r.Type));
        // The shared PTR record has no cache-flush bit; SRV, TXT and A belong only to this host
        // and set it.
        Assert.Equal([false, true, true, true], a.Select(r => r.CacheFlush));
        Assert.All(a, r => Assert.Equal(120u, r.Ttl));
        Assert.Equal(Recs[0].Data, a[0].Data);
        // SRV data holds priority, weight and then port, two bytes each in big-endian order, so
        // bytes 4 and 5 hold 0x14 and 0x4F for 5199.
        Assert.Equal(5199, a[1].Data[4] << 8 | a[1].Data[5]);
        Assert.Equal("\ttxtvers=1\bqtotal=1\frp=ipp/print\vty=Wellavik\u001dpdl=application/pdf,image/urf\u0006URF=W8\u0007Color=T",
            System.Text.Encoding.UTF8.GetString(a[2].Data));
        Assert.Equal(Opt.Address, new IPAddress(a[3].Data));
        // A goodbye repeats the records with TTL 0 so that caches drop them.
        Assert.All(MdnsGoodbye.Build(Ann).Answers, r => Assert.Equal(0u, r.Ttl));
    }

    [Fact]
    public void ReaderRejectsDamage()
    {
        Assert.Throws<InvalidDataException>(() => DnsMessageReader.Read(DnsMessageWriter.Write(Ann)[..^3]));
        // "a", dann Zeiger zurück auf "a"
        byte[] loop = [0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1, 97, 0xC0, 12, 0, 1, 0, 1];
        // The name points back to itself, so a reader that followed pointers without a check would
        // never finish.
        Assert.Throws<InvalidDataException>(() => DnsMessageReader.Read(loop));
    }

    [Fact]
    public void ProbingClaimsOrRenames()
    {
        DateTimeOffset t = default;
        var s = MdnsProbing.Start("Wellavik PDF", t);
        var first = MdnsProbing.Step(s, Recs, t);
        // Three probes are sent 250 ms apart, and the clock moves on only after each round's
        // checks.
        for (var i = 0; i < 3; i++, t += TimeSpan.FromMilliseconds(250))
        {
            (s, var probe) = MdnsProbing.Step(s, Recs, t);
            Assert.Equal(new DnsQuestion(Name, T.Any), Assert.Single(probe!.Questions));
            // A second step at the same instant sends nothing, because the next probe is not yet
            // due.
            Assert.Null(MdnsProbing.Step(s, Recs, t).Message);
            // The incoming announcement matches this host's own records, so it is no conflict and
            // leaves the state unchanged.
            Assert.Equal(s, MdnsProbing.OnIncoming(s, Ann, Recs, t));
        }
        Assert.Equal(MdnsClaimStatus.Claimed, MdnsProbing.Step(s, Recs, t).State.Status);

        // ein anderer Spooler verteidigt
        var other = MdnsResponder.Respond(first.Message!, IppServiceAnnouncement.BuildRecords(Opt with { Port = 631 }))!;
        // The answer to the first probe carries different records for the same name (port 631), so
        // probing moves on to a numbered name.
        var renamed = MdnsProbing.OnIncoming(first.State, other.Message, Recs, t);
        Assert.Equal("Wellavik PDF (2)._ipp._tcp.local", MdnsProbing.Step(renamed, Recs, t).Message!.Questions[0].Name);
    }

    [Fact]
    public void ResponderAnswers()
    {
        // The upper-case service name still matches because DNS names compare case-insensitively,
        // and the true flag asks for a unicast reply.
        DnsMessage q = new() { Questions = [new("_IPP._tcp.local", T.Ptr, true)] };
        var r = MdnsResponder.Respond(q, Recs)!;
        Assert.True(r.Unicast);
        Assert.Equal(T.Ptr, Assert.Single(r.Message.Answers).Type);
        Assert.Equal([T.Srv, T.Txt, T.A], r.Message.Additionals.Select(x => x.Type));
        // Packets that are responses, and questions about names this host does not own, get no
        // answer at all.
        Assert.Null(MdnsResponder.Respond(q with { IsResponse = true }, Recs));
        Assert.Null(MdnsResponder.Respond(new() { Questions = [new("x.local", T.Any)] }, Recs));
    }
}
