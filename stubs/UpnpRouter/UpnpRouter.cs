// 替身：UPnP 路由器（Internet Gateway Device）。这台机器没有路由器，这里只在回环上扮演一台：
// 在 239.255.255.250:1900（只加入 lo 上的组）应答 SSDP M-SEARCH 并给出 LOCATION，在 127.0.0.1 上提供
// 只含一个 WANIPConnection:1 服务的设备描述，并应答它的 SOAP 动作 GetExternalIPAddress（--external 给的地址，
// 缺省 127.0.0.1）、AddPortMapping、DeletePortMapping；映射表可由调用方读取（Mappings），程序运行时每次变动都打印出来。
// 回环上的组播只在这样配置过的网络命名空间里有：ip link set lo multicast on; ip route add 239.0.0.0/8 dev lo
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using LORVARA.Stubs;

var external = args.SkipWhile(a => a != "--external").Skip(1).FirstOrDefault() ?? "127.0.0.1";
await using var router = new UpnpRouter(IPAddress.Parse(external));
router.Changed += () => Console.WriteLine("映射表：" + (router.Mappings.Count == 0 ? "（空）"
    : string.Join("；", router.Mappings.Select(m => $"{m.Key.Protocol} {external}:{m.Key.ExternalPort} → {m.Value.Client}:{m.Value.InternalPort}"))));
router.Start();
Console.WriteLine($"UPnP 路由器替身已启动：{router.Location}，外网地址 {external}");
await Task.Delay(Timeout.Infinite);

namespace LORVARA.Stubs
{
    public sealed class UpnpRouter(IPAddress externalAddress) : IAsyncDisposable
    {
        private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
        private static readonly IPAddress Group = IPAddress.Parse("239.255.255.250");
        private readonly Dictionary<(string Protocol, int ExternalPort), (string Client, int InternalPort)> _table = [];
        private readonly HttpListener _http = new();
        private readonly Socket _ssdp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly CancellationTokenSource _life = new();

        public string Location { get; private set; } = "";

        /// <summary>映射表变动后触发。</summary>
        public event Action? Changed;

        /// <summary>当前映射表的快照：(协议, 外部端口) → (内网地址, 内部端口)。</summary>
        public IReadOnlyDictionary<(string Protocol, int ExternalPort), (string Client, int InternalPort)> Mappings
        {
            get { lock (_table) return new Dictionary<(string, int), (string, int)>(_table); }
        }

        public UpnpRouter Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Location = $"http://127.0.0.1:{port}/desc.xml";
            _http.Prefixes.Add($"http://127.0.0.1:{port}/");
            _http.Start();
            _ssdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _ssdp.Bind(new IPEndPoint(Group, 1900));
            _ssdp.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group, IPAddress.Loopback));
            _ = Task.Run(SsdpLoopAsync);
            _ = Task.Run(HttpLoopAsync);
            return this;
        }

        private async Task SsdpLoopAsync()
        {
            using var reply = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            reply.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            var buffer = new byte[2048];
            while (!_life.IsCancellationRequested)
            {
                SocketReceiveFromResult got;
                try { got = await _ssdp.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), _life.Token); }
                catch (Exception) { return; }
                var text = Encoding.ASCII.GetString(buffer, 0, got.ReceivedBytes);
                var st = text.Split("\r\n").Select(l => l.Split(':', 2))
                    .FirstOrDefault(kv => kv.Length == 2 && kv[0].Trim().Equals("ST", StringComparison.OrdinalIgnoreCase))?[1].Trim();
                if (!text.StartsWith("M-SEARCH") || st is not (Service or "ssdp:all" or "urn:schemas-upnp-org:device:InternetGatewayDevice:1")) continue;
                var answer = $"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nST: {st}\r\nUSN: uuid:lorvara-router::{st}\r\nEXT:\r\nSERVER: UpnpRouter/1.0 UPnP/1.0\r\nLOCATION: {Location}\r\n\r\n";
                await reply.SendToAsync(Encoding.ASCII.GetBytes(answer), SocketFlags.None, got.RemoteEndPoint);
            }
        }

        private async Task HttpLoopAsync()
        {
            while (!_life.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); }
                catch (Exception) { return; }
                try { await AnswerAsync(ctx); }
                catch (Exception) { ctx.Response.StatusCode = 500; }
                ctx.Response.Close();
            }
        }

        private async Task AnswerAsync(HttpListenerContext ctx)
        {
            string body;
            if (ctx.Request.HttpMethod == "GET" && ctx.Request.Url!.AbsolutePath == "/desc.xml")
            {
                body = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion>" +
                       "<device><deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><friendlyName>UpnpRouter</friendlyName>" +
                       $"<serviceList><service><serviceType>{Service}</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>" +
                       "<controlURL>/ctl</controlURL><eventSubURL>/evt</eventSubURL><SCPDURL>/scpd.xml</SCPDURL></service></serviceList></device></root>";
            }
            else if (ctx.Request.HttpMethod == "POST" && ctx.Request.Url!.AbsolutePath == "/ctl")
            {
                var action = (ctx.Request.Headers["SOAPAction"] ?? "").Trim('"').Split('#').Last();
                using var reader = new StreamReader(ctx.Request.InputStream);
                var request = XDocument.Parse(await reader.ReadToEndAsync());
                string Arg(string name) => request.Descendants().First(e => e.Name.LocalName == name).Value.Trim();
                XElement[] result;
                switch (action)
                {
                    case "GetExternalIPAddress":
                        // The external address is whatever was passed to the constructor, and no
                        // WAN side stands behind it.
                        result = [new XElement("NewExternalIPAddress", externalAddress.ToString())];
                        break;
                    case "AddPortMapping":
                        // NewRemoteHost, NewEnabled and NewLeaseDuration are never read. A mapping
                        // therefore stays until DeletePortMapping, whatever lease was asked for.
                        // An entry for the same protocol and port is overwritten even when another
                        // client owns it, while a UPnP IGD honours the lease and refuses such a
                        // conflict with error 718.
                        lock (_table) _table[(Arg("NewProtocol"), int.Parse(Arg("NewExternalPort")))] = (Arg("NewInternalClient"), int.Parse(Arg("NewInternalPort")));
                        Changed?.Invoke();
                        result = [];
                        break;
                    case "DeletePortMapping":
                        bool removed;
                        lock (_table) removed = _table.Remove((Arg("NewProtocol"), int.Parse(Arg("NewExternalPort"))));
                        if (!removed) { await SoapFaultAsync(ctx, 714, "NoSuchEntryInArray"); return; }
                        Changed?.Invoke();
                        result = [];
                        break;
                    default:
                        await SoapFaultAsync(ctx, 401, "Invalid Action");
                        return;
                }
                XNamespace u = Service;
                body = Envelope(new XElement(u + action + "Response", new XAttribute(XNamespace.Xmlns + "u", u), result));
            }
            else
            {
                // Only /desc.xml and /ctl are served, so the /scpd.xml and /evt paths the
                // description advertises get 404. A UPnP device serves its service description at
                // SCPDURL and takes event subscriptions at eventSubURL.
                ctx.Response.StatusCode = 404;
                return;
            }
            await WriteAsync(ctx, body);
        }

        private static string Envelope(XElement content)
        {
            XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
            return new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", s),
                new XAttribute(s + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(s + "Body", content)).ToString(SaveOptions.DisableFormatting);
        }

        private static Task SoapFaultAsync(HttpListenerContext ctx, int code, string description)
        {
            XNamespace s = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace c = "urn:schemas-upnp-org:control-1-0";
            ctx.Response.StatusCode = 500;
            return WriteAsync(ctx, Envelope(new XElement(s + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", "UPnPError"),
                new XElement("detail", new XElement(c + "UPnPError", new XElement(c + "errorCode", code), new XElement(c + "errorDescription", description))))));
        }

        private static async Task WriteAsync(HttpListenerContext ctx, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.ContentType = "text/xml; charset=\"utf-8\"";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
        }

        public ValueTask DisposeAsync()
        {
            _life.Cancel();
            _ssdp.Dispose();
            _http.Close();
            return ValueTask.CompletedTask;
        }
    }
}
