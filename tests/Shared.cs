using Xunit;

// 多个测试共用程序目录下的 mcstudio/（配置、账号、NAT 缓存）与进程环境变量，所以整体串行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LORVARA.Tests;

static class Repo
{
    /// <summary>仓库根目录（含 LORVARA.slnx）。</summary>
    public static string Root { get; } = Find(AppContext.BaseDirectory);

    static string Find(string dir) =>
        File.Exists(Path.Combine(dir, "LORVARA.slnx")) ? dir : Find(Path.GetDirectoryName(dir.TrimEnd('/'))!);
}
