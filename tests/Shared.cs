using Xunit;

// 多个测试共用程序目录下的 mcstudio/（配置、账号、NAT 缓存）与进程环境变量，所以整体串行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LORVARA.Tests;

static class Repo
{
    /// <summary>仓库根目录（含 LORVARA.slnx）。</summary>
    public static string Root { get; } = Find(AppContext.BaseDirectory);

    /// <summary>SSDP 组播与可能的外发只允许在只有回环网卡的网络命名空间里（.ci/run 那样）。</summary>
    public static void RequireLoopbackOnly() =>
        Assert.All(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces(),
            n => Assert.Equal(System.Net.NetworkInformation.NetworkInterfaceType.Loopback, n.NetworkInterfaceType));

    static string Find(string dir) =>
        File.Exists(Path.Combine(dir, "LORVARA.slnx")) ? dir : Find(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}
