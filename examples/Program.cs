// 示例：调用方用这两个类库要做的事。工作室客户端登录并列出好友；另一个会话开房，客户端的共享会话加入，
// 经加入方的本机入口发一行字，从房主端口上的回显服务（代替本机游戏服务端）收回来，打印路线后双方离开。
// 需要程序目录下的 mcstudio/multiplayer.json（服务端替身启动时写入），见 README。
using System.Net;
using System.Net.Sockets;
using LORVARA.MCStudio;
using LORVARA.Multiplayer.Integration;
using LORVARA.Multiplayer.P2P;

if (args.Length < 4)
{
    Console.WriteLine("用法：LORVARA.Example <UID> <密码> <房主 UID> <房主密码>");
    return 1;
}

var api = StudioApiClient.SharedApi;
var me = await api.LoginAsync(args[0], args[1]);
Console.WriteLine($"已登录：{me.Nickname}（{me.Id}），服务器 {api.BaseUrl}");
var friends = await api.FriendListAsync(me.Token);
Console.WriteLine($"好友 {friends.Count} 位" + string.Concat(friends.Select(f => $"\n  {f.DisplayName}（{f.DisplayId}）{(f.Online ? "在线" : "离线")}")));

var game = new TcpListener(IPAddress.Loopback, 0);
game.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        var client = await game.AcceptTcpClientAsync();
        _ = client.GetStream().CopyToAsync(client.GetStream());
    }
});

await using var host = new MultiplayerSession();
await host.LoginAsync(long.Parse(args[2]), args[3]);
var room = await host.HostStartAsync(((IPEndPoint)game.LocalEndpoint).Port);
Console.WriteLine($"{host.Nickname} 已开房，邀请码 {room.Code}");

var link = await api.Session.JoinAsync(room.Code, 25565);
Console.WriteLine($"已加入：路线 {link.Route}（{link.Technique}），本机入口 {link.LocalAddress}");

Endpoint.TryParse(link.LocalAddress, out var entry);
using var tcp = new TcpClient();
await tcp.ConnectAsync(entry.ToIPEndPoint());
using var reader = new StreamReader(tcp.GetStream());
await using var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true };
await writer.WriteLineAsync("你好，LORVARA");
Console.WriteLine("回显：" + await reader.ReadLineAsync());

await api.Session.LeaveAsync();
await host.LeaveAsync();
Console.WriteLine("双方已离开房间");
return 0;
