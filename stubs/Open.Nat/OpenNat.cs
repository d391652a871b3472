// 替身：Open.Nat 包在这里取不到。这是按 SDK（P2P/NatClassifier.cs 的 UpnpMapper）的调用写的最小 UPnP IGD 客户端：
// SSDP M-SEARCH（239.255.255.250:1900）找 WANIPConnection:1 / WANPPPConnection:1 服务，按应答的 LOCATION
// 取设备描述与 controlURL，再用 SOAP 调 GetExternalIPAddress、AddPortMapping、DeletePortMapping。
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Open.Nat;

/// <summary>
/// Only UPnP is handled in this stub: a PortMapper other than Upnp throws NotSupportedException,
/// while Open.Nat also finds NAT-PMP devices.
/// </summary>
public enum Protocol { Tcp, Udp }

public enum PortMapper { Pmp, Upnp }

/// <summary>一条端口映射。</summary>
public sealed class Mapping(Protocol protocol, int privatePort, int publicPort)
{
    public Protocol Protocol { get; } = protocol;
    public int PrivatePort { get; } = privatePort;
    public int PublicPort { get; } = publicPort;
}

/// <summary>在本网段上找 IGD。</summary>
public sealed class NatDiscoverer
{
    private static readonly string[] Services =
    [
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    ];

    /// <summary>返回第一个答应的设备；设备应答之前被取消则抛出 OperationCanceledException。</summary>
    public async Task<NatDevice> DiscoverDeviceAsync(PortMapper portMapper, CancellationTokenSource cancellationTokenSource)
    {
        if (portMapper != PortMapper.Upnp) throw new NotSupportedException("只支持 UPnP");
        var ct = cancellationTokenSource.Token;
        using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        udp.Bind(new IPEndPoint(IPAddress.Any, 0));
        var group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
        foreach (var st in Services)
        {
            var search = $"M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: {st}\r\n\r\n";
            await udp.SendToAsync(Encoding.ASCII.GetBytes(search), SocketFlags.None, group, ct).ConfigureAwait(false);
        }
        var buffer = new byte[4096];
        while (true)
        {
            var got = await udp.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct).ConfigureAwait(false);
            var answer = Encoding.ASCII.GetString(buffer, 0, got.ReceivedBytes);
            var location = answer.Split("\r\n")
                .Select(line => line.Split(':', 2))
                .FirstOrDefault(kv => kv.Length == 2 && kv[0].Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase))?[1].Trim();
            if (!Uri.TryCreate(location, UriKind.Absolute, out var uri)) continue;
            try
            {
                var device = await NatDevice.FromDescriptionAsync(uri, Services, ct).ConfigureAwait(false);
                if (device != null) return device;
            }
            catch (Exception ex) when (ex is HttpRequestException or System.Xml.XmlException) { /* 换下一个应答 */ }
        }
    }
}

/// <summary>一个 IGD 上的 WAN 连接服务。</summary>
public sealed class NatDevice
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly Uri _control;
    private readonly string _service;
    private readonly IPAddress _localAddress;

    private NatDevice(Uri control, string service, IPAddress localAddress)
    {
        _control = control;
        _service = service;
        _localAddress = localAddress;
    }

    internal static async Task<NatDevice?> FromDescriptionAsync(Uri location, string[] services, CancellationToken ct)
    {
        static string? Child(XElement e, string name) => e.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value.Trim();
        var xml = XDocument.Parse(await Http.GetStringAsync(location, ct).ConfigureAwait(false));
        var (service, type) = xml.Descendants().Where(e => e.Name.LocalName == "service")
            .Select(e => (e, Child(e, "serviceType"))).FirstOrDefault(s => services.Contains(s.Item2));
        var control = service == null ? null : Child(service, "controlURL");
        if (service == null || string.IsNullOrEmpty(control)) return null;
        // 本机朝向设备的地址：UDP connect 只选路由，不发包。
        using var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        probe.Connect(location.Host, location.Port);
        return new NatDevice(new Uri(location, control), type!, ((IPEndPoint)probe.LocalEndPoint!).Address);
    }

    public async Task<IPAddress> GetExternalIPAsync()
    {
        var reply = await SoapAsync("GetExternalIPAddress", []).ConfigureAwait(false);
        return IPAddress.Parse(reply.Descendants().First(e => e.Name.LocalName == "NewExternalIPAddress").Value.Trim());
    }

    /// <summary>
    /// This stub's Mapping has no description or lifetime, so each mapping is sent with a fixed
    /// description and a lease of 0, while Open.Nat's Mapping carries both and sends its own.
    /// </summary>
    public Task CreatePortMapAsync(Mapping mapping) => SoapAsync("AddPortMapping",
    [
        ("NewRemoteHost", ""),
        ("NewExternalPort", mapping.PublicPort.ToString()),
        ("NewProtocol", mapping.Protocol.ToString().ToUpperInvariant()),
        ("NewInternalPort", mapping.PrivatePort.ToString()),
        ("NewInternalClient", _localAddress.ToString()),
        ("NewEnabled", "1"),
        ("NewPortMappingDescription", "LORVARA"),
        ("NewLeaseDuration", "0"),
    ]);

    public Task DeletePortMapAsync(Mapping mapping) => SoapAsync("DeletePortMapping",
    [
        ("NewRemoteHost", ""),
        ("NewExternalPort", mapping.PublicPort.ToString()),
        ("NewProtocol", mapping.Protocol.ToString().ToUpperInvariant()),
    ]);

    private async Task<XDocument> SoapAsync(string action, (string Name, string Value)[] args)
    {
        XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
        XNamespace u = _service;
        var envelope = new XDocument(new XElement(s + "Envelope",
            new XAttribute(XNamespace.Xmlns + "s", s),
            new XAttribute(s + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
            new XElement(s + "Body", new XElement(u + action, new XAttribute(XNamespace.Xmlns + "u", u),
                args.Select(a => new XElement(a.Name, a.Value))))));
        using var req = new HttpRequestMessage(HttpMethod.Post, _control)
        {
            Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml"),
        };
        req.Headers.Add("SOAPAction", $"\"{_service}#{action}\"");
        using var resp = await Http.SendAsync(req).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"{action} 失败：HTTP {(int)resp.StatusCode}");
        return XDocument.Parse(text);
    }
}
