using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Wellavik.PDFTools.Mdns;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Wellavik.PDFTools.Spooler.Services;

/// <summary>
/// Macht den Spooler per mDNS als IPP-Drucker (<c>_ipp._tcp</c>) im lokalen Netz bekannt.
/// Der Transport ist dünn gehalten: UDP-Port 5353, Zielgruppe 224.0.0.251, sonst nichts.
/// </summary>
public sealed class MdnsAdvertiser : BackgroundService
{
    public const int MdnsPort = 5353;

    /// <summary>Gültigkeitsdauer der bekanntgemachten Einträge in Sekunden.</summary>
    public const uint AnnouncementTimeToLiveSeconds = 120;

    /// <summary>Der Name, mit dem sich der Spooler vorstellt, solange niemand widerspricht.</summary>
    public const string DesiredInstanceName = "Wellavik PDF";

    /// <summary>
    /// Umgebungsvariable, mit der die bekanntgemachte IPv4-Adresse vorgegeben werden kann,
    /// falls die eingebaute Auswahl der Netzkarte danebenliegt.
    /// </summary>
    public const string AnnounceVariable = "WELLAVIK_PDFTOOLS_ANNOUNCE_IP";

    private readonly IServer _server;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<MdnsAdvertiser> _logger;

    public MdnsAdvertiser(IServer server, IHostApplicationLifetime lifetime, ILogger<MdnsAdvertiser> logger)
    {
        _server = server;
        _lifetime = lifetime;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Server addresses are only known after startup, so the port search has to wait for it.
        await WaitForApplicationStartedAsync(stoppingToken).ConfigureAwait(false);

        // Checked early so that no socket is opened when there is nothing to announce.
        var options = TryBuildOptions(DesiredInstanceName);
        if (options is null)
        {
            _logger.LogWarning("mDNS-Bekanntmachung uebersprungen: keine erreichbare IPv4-Adresse oder kein HTTP-Port gefunden.");
            return;
        }

        UdpClient socket;
        try
        {
            socket = OpenMulticastSocket();
        }
        catch (SocketException ex)
        {
            _logger.LogWarning(ex, "mDNS-Bekanntmachung uebersprungen: der Multicast-Socket liess sich nicht oeffnen.");
            return;
        }

        using (socket)
        {
            // Den Namen erst prüfen, bevor er beansprucht wird: ein zweiter Spooler im Netz
            // wäre sonst stumm zusammengestoßen.
            IppServiceAnnouncementOptions? claimed = null;
            try
            {
                claimed = await ClaimNameAsync(socket, stoppingToken).ConfigureAwait(false);
                if (claimed is null)
                {
                    // A null result means shutdown, or no address or port was found. Nothing was
                    // announced, so no goodbye is needed.
                    return;
                }

                await AnnounceRepeatedlyAsync(socket, claimed, stoppingToken).ConfigureAwait(false);
                await RespondToQueriesAsync(socket, claimed, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // normaler Abbruch beim Herunterfahren
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                _logger.LogWarning(ex, "mDNS-Bekanntmachung wegen eines Netzfehlers beendet.");
            }

            // The goodbye goes out after a network error too, as long as a name was claimed. It is
            // sent before the socket is disposed.
            if (claimed is not null)
            {
                await SendGoodbyeAsync(socket, claimed).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Wartet, bis <c>ApplicationStarted</c> ausgelöst wird, oder bricht ab, sobald der
    /// Dienst beendet wird.
    /// </summary>
    private async Task WaitForApplicationStartedAsync(CancellationToken stoppingToken)
    {
        if (_lifetime.ApplicationStarted.IsCancellationRequested)
        {
            return;
        }

        var started = new TaskCompletionSource();
        await using var startRegistration = _lifetime.ApplicationStarted.Register(() => started.TrySetResult());
        await using var cancelRegistration = stoppingToken.Register(() => started.TrySetCanceled());
        await started.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Nimmt den gewünschten Namen in Anspruch — oder einen, der aus einem Widerspruch folgt.
    /// </summary>
    /// <returns>
    /// Die Angaben zum angenommenen Namen; oder <c>null</c>, wenn der Dienst vorher endet oder
    /// keine Adresse bzw. kein Port gefunden wird.
    /// </returns>
    private async Task<IppServiceAnnouncementOptions?> ClaimNameAsync(UdpClient socket, CancellationToken stoppingToken)
    {
        // Probing starts with the desired name. The state carries the current name and the time of
        // the next step.
        var state = MdnsProbing.Start(DesiredInstanceName, DateTimeOffset.UtcNow);
        var options = TryBuildOptions(state.InstanceName);
        if (options is null)
        {
            return null; // ohne Ziel gibt es nichts bekanntzumachen
        }
        var records = IppServiceAnnouncement.BuildRecords(options);

        while (state.Status != MdnsClaimStatus.Claimed && !stoppingToken.IsCancellationRequested)
        {
            // Each step yields the next state and possibly a probe message to send.
            var (next, message) = MdnsProbing.Step(state, records, DateTimeOffset.UtcNow);
            state = next;
            if (message is not null)
            {
                await SendAsync(socket, message, new IPEndPoint(MulticastGroup, MdnsPort)).ConfigureAwait(false);
            }
            if (state.Status == MdnsClaimStatus.Claimed)
            {
                break;
            }

            // Eingehend prüfen, ob schon jemand denselben Namen vertritt.
            var incoming = await ReceiveUntilAsync(socket, state.NextStepAt, stoppingToken).ConfigureAwait(false);
            if (incoming is not null)
            {
                var updated = MdnsProbing.OnIncoming(state, incoming, records, DateTimeOffset.UtcNow);
                // A conflict renames the instance. Options and records are rebuilt so that later
                // probes carry the new name.
                if (!string.Equals(updated.InstanceName, state.InstanceName, StringComparison.Ordinal))
                {
                    var weiter = TryBuildOptions(updated.InstanceName);
                    if (weiter is null)
                    {
                        return null; // ohne Ziel gibt es nichts bekanntzumachen
                    }

                    _logger.LogInformation(
                        "mDNS: der Name '{Alt}' ist schon vergeben -- weiter als '{Neu}'.",
                        state.InstanceName, updated.InstanceName);
                    options = weiter;
                    records = IppServiceAnnouncement.BuildRecords(options);
                }
                state = updated;
            }
        }

        // Cancellation during probing returns null, so there is no announcement and no goodbye.
        return stoppingToken.IsCancellationRequested ? null : options;
    }

    private async Task AnnounceRepeatedlyAsync(
        UdpClient socket, IppServiceAnnouncementOptions options, CancellationToken stoppingToken)
    {
        var message = IppServiceAnnouncement.Build(options);
        var target = new IPEndPoint(MulticastGroup, MdnsPort);
        // The delays lie between sends, so the three announcements go out at about 0, 1 and 3
        // seconds.
        int[] delaysMs = [0, 1000, 2000];

        foreach (var delay in delaysMs)
        {
            if (delay > 0)
            {
                await Task.Delay(delay, stoppingToken).ConfigureAwait(false);
            }
            await SendAsync(socket, message, target).ConfigureAwait(false);
        }

        _logger.LogInformation(
            "mDNS: '{Instance}' als _ipp._tcp auf {Address}:{Port} bekannt gemacht.",
            options.InstanceName, options.Address, options.Port);
    }

    private async Task SendGoodbyeAsync(UdpClient socket, IppServiceAnnouncementOptions options)
    {
        try
        {
            // The goodbye is derived from the same announcement, so it covers the records that
            // were announced.
            var goodbye = MdnsGoodbye.Build(IppServiceAnnouncement.Build(options));
            await SendAsync(socket, goodbye, new IPEndPoint(MulticastGroup, MdnsPort)).ConfigureAwait(false);
            _logger.LogInformation("mDNS: '{Instance}' abgemeldet.", options.InstanceName);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            _logger.LogDebug(ex, "mDNS: das Abmelde-Paket konnte nicht mehr gesendet werden.");
        }
    }

    /// <summary>
    /// Antwortet auf eingehende mDNS-Fragen, bis der Dienst endet.
    /// </summary>
    private async Task RespondToQueriesAsync(
        UdpClient socket, IppServiceAnnouncementOptions options, CancellationToken stoppingToken)
    {
        var records = IppServiceAnnouncement.BuildRecords(options);
        var multicast = new IPEndPoint(MulticastGroup, MdnsPort);

        while (!stoppingToken.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await socket.ReceiveAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop normally instead of escaping as an exception.
                break;
            }

            DnsMessage query;
            try
            {
                query = DnsMessageReader.Read(datagram.Buffer);
            }
            catch (InvalidDataException)
            {
                continue; // beschädigt — kein Grund, den Dienst zu beenden
            }

            // Null when the query asks nothing about our records.
            var response = MdnsResponder.Respond(query, records);
            if (response is null)
            {
                continue;
            }

            try
            {
                // Unicast answers go back to the sender's endpoint; all others go to the group.
                await SendAsync(
                    socket,
                    response.Message,
                    response.Unicast ? datagram.RemoteEndPoint : multicast).ConfigureAwait(false);
            }
            catch (SocketException ex)
            {
                // A failed answer is only logged, and the responder keeps running.
                _logger.LogDebug(ex, "mDNS: Antwort auf eine Anfrage konnte nicht gesendet werden.");
            }
        }
    }

    /// <summary>
    /// Wartet bis zur Frist auf ein eingehendes Paket. <c>null</c>, wenn es bis dahin
    /// keines gibt.
    /// </summary>
    private static async Task<DnsMessage?> ReceiveUntilAsync(
        UdpClient socket, DateTimeOffset deadline, CancellationToken stoppingToken)
    {
        while (DateTimeOffset.UtcNow < deadline && !stoppingToken.IsCancellationRequested)
        {
            var wait = deadline - DateTimeOffset.UtcNow;
            // A fresh linked source each round, because the remaining wait shrinks while malformed
            // packets are skipped.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            cts.CancelAfter(wait);

            UdpReceiveResult datagram;
            try
            {
                datagram = await socket.ReceiveAsync(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Shutdown also lands here; the caller checks the token itself.
                return null; // Frist erreicht oder abgebrochen
            }

            try
            {
                return DnsMessageReader.Read(datagram.Buffer);
            }
            catch (InvalidDataException)
            {
                continue; // beschädigt — einfach weiter warten
            }
        }

        return null;
    }

    private static async Task SendAsync(UdpClient socket, DnsMessage message, IPEndPoint target)
    {
        var bytes = DnsMessageWriter.Write(message);
        await socket.SendAsync(bytes, bytes.Length, target).ConfigureAwait(false);
    }

    private IppServiceAnnouncementOptions? TryBuildOptions(string instanceName)
    {
        // The address and port are looked up again on every call. A rename after a conflict
        // therefore uses the current network state.
        var address = FindFirstIPv4Address();
        var port = FindHttpPort();
        if (address is null || port is null)
        {
            return null;
        }

        // For http URIs Uri.Port is 80 when no port is given and never above 65535. The ushort
        // cast keeps the value. "ipp/print" matches the /ipp/print endpoint.
        return new IppServiceAnnouncementOptions(
            instanceName,
            SanitizeHostLabel(Environment.MachineName),
            address,
            (ushort)port.Value,
            "ipp/print",
            ["application/pdf", "image/urf"],
            "CP1,PQ4-5,OB9,OFU0,RS300-600,SRGB24,W8",
            "Wellavik PDF Virtual Printer",
            null,
            null,
            null,
            true,
            false,
            false,
            AnnouncementTimeToLiveSeconds);
    }

    /// <summary>
    /// Nur die vordere Bezeichnung des Rechnernamens bis zum ersten Punkt, höchstens
    /// 63 Zeichen lang.
    /// </summary>
    private static string SanitizeHostLabel(string machineName)
    {
        // "drucker.firma.local" becomes "drucker". 63 characters is the longest DNS label.
        var dot = machineName.IndexOf('.');
        var label = dot >= 0 ? machineName[..dot] : machineName;
        return label.Length <= 63 ? label : label[..63];
    }

    /// <summary>Die mDNS-Multicast-Gruppe.</summary>
    public static readonly IPAddress MulticastGroup = IPAddress.Parse("224.0.0.251");

    /// <summary>
    /// Eine Adresse einer Netzkarte mit den Angaben, die für die Auswahl der bekanntgemachten
    /// Adresse zählen.
    /// </summary>
    public readonly record struct NetzKarte(
        IPAddress Address,
        bool HasGateway,
        NetworkInterfaceType Type,
        OperationalStatus Status);

    /// <summary>
    /// Wählt die IPv4-Adresse, unter der der Spooler bekanntgemacht wird.
    /// </summary>
    /// <remarks>
    /// Eine gültige, nicht lokale IPv4-Vorgabe hat Vorrang. Sonst zählen nur aktive Karten
    /// ohne Loopback; solche mit Tor kommen zuerst, selbstvergebene Adressen (169.254.x.x)
    /// zuletzt.
    /// </remarks>
    public static IPAddress? PickAnnounceAddress(IReadOnlyList<NetzKarte> karten, string? vorgabe = null)
    {
        ArgumentNullException.ThrowIfNull(karten);

        // The override must parse as IPv4 and must not be loopback; anything else falls back to
        // the interface choice.
        if (!string.IsNullOrWhiteSpace(vorgabe)
            && IPAddress.TryParse(vorgabe.Trim(), out var vorgegeben)
            && vorgegeben.AddressFamily == AddressFamily.InterNetwork
            && !IPAddress.IsLoopback(vorgegeben))
        {
            return vorgegeben;
        }

        return karten
            .Where(k => k.Status == OperationalStatus.Up
                        && k.Type != NetworkInterfaceType.Loopback
                        && k.Address.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(k.Address))
            .OrderBy(k => k.HasGateway ? 0 : 1)
            .ThenBy(k => IstSelbstvergeben(k.Address) ? 1 : 0)
            .Select(k => k.Address)
            .FirstOrDefault();
    }

    private static bool IstSelbstvergeben(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254;
    }

    /// <summary>Die Adresse aus <see cref="PickAnnounceAddress(IReadOnlyList{NetzKarte}, string?)"/> — bzw. der Wert von <see cref="AnnounceVariable"/>.</summary>
    public static IPAddress? AnnounceAddress() => PickAnnounceAddress(Karten(), Environment.GetEnvironmentVariable(AnnounceVariable));

    private static IPAddress? FindFirstIPv4Address() => AnnounceAddress();

    private static List<NetzKarte> Karten()
    {
        var karten = new List<NetzKarte>();
        foreach (var netzkarte in NetworkInterface.GetAllNetworkInterfaces())
        {
            var properties = netzkarte.GetIPProperties();
            // Das Tor steht an der Karte, nicht an einer Anschrift darauf.
            var hasGateway = properties.GatewayAddresses
                .Any(g => g.Address is { } adresse
                          && adresse.AddressFamily == AddressFamily.InterNetwork
                          && !adresse.Equals(IPAddress.Any));
            // Every unicast address of a card becomes an entry sharing the card's gateway flag.
            // IPv6 entries are filtered out later.
            foreach (var anschrift in properties.UnicastAddresses)
            {
                karten.Add(new NetzKarte(
                    Address: anschrift.Address,
                    HasGateway: hasGateway,
                    Type: netzkarte.NetworkInterfaceType,
                    Status: netzkarte.OperationalStatus));
            }
        }
        return karten;
    }

    /// <summary>
    /// Der Port der ersten HTTP-Adresse, an die der Server gebunden ist; <c>null</c>, wenn
    /// es keine gibt.
    /// </summary>
    public static int? PickHttpPort(IReadOnlyList<string> addresses)
    {
        ArgumentNullException.ThrowIfNull(addresses);

        foreach (var raw in addresses)
        {
            // The first http address wins; https addresses are skipped.
            if (Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                && string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                return uri.Port;
            }
        }
        return null;
    }

    /// <summary>
    /// A missing feature or address list gives an empty list, and so no port.
    /// </summary>
    private int? FindHttpPort() =>
        PickHttpPort(_server.Features.Get<IServerAddressesFeature>()?.Addresses?.ToList() ?? []);

    private static UdpClient OpenMulticastSocket()
    {
        var client = new UdpClient(AddressFamily.InterNetwork);
        // Must be set before Bind so the socket can share port 5353 with other mDNS responders on
        // the machine.
        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        client.Client.Bind(new IPEndPoint(IPAddress.Any, MdnsPort));
        // Without joining the group, multicast queries and probe replies would not arrive.
        client.JoinMulticastGroup(MulticastGroup);
        return client;
    }
}
