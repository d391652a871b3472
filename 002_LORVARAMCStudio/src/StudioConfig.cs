/*
 * Defines the shared data types for the studio: the logged-in identity, friend, room and mod
 * entries, assembly stages, and the P2P mode. It also stores the account through AccountStore,
 * turning the stored UID back into UserIdentity, and reads the management URL from a JSON file.
 */
using System.Text;
using System.Text.Json;
using LORVARA.Multiplayer.Account;
using LORVARA.Multiplayer.Core;
using LORVARA.Multiplayer.Integration;
using LORVARA.Multiplayer.Net;

namespace LORVARA.MCStudio;

public enum P2pMode { Auto, DirectOnly, RelayOnly }

/// <summary>账户持久化（委托 AccountStore）。</summary>
public static class StudioAccount
{
    public static UserIdentity? Load()
    {
        var stored = AccountStore.Load();
        // When nothing is stored, null is returned, which means no saved login.
        return stored is null
            ? null
            : new UserIdentity(stored.Uid.ToString(), stored.Nickname, stored.Token, stored.Uid);
    }

    public static void Save(UserIdentity identity)
    {
        // An identity without a token is never saved, so a failed or partial login cannot
        // overwrite a saved account.
        if (string.IsNullOrEmpty(identity.Token)) return;
        AccountStore.Save(identity.Uid, identity.Nickname, identity.Token);
    }

    public static void Clear() => AccountStore.Clear();
}

/// <summary>服务端好友条目：10 位 ID + 在线状态。</summary>
public sealed record FriendEntry(string Email, string Nickname, long FriendsSince,
    bool Online = false, long Id = 0)
{
    /// <summary>添加 / 接受 / 删除用的键：优先用户 ID。</summary>
    public string Key => Id > 0 ? Id.ToString() : Email;

    /// <summary>
    /// The ID is padded to ten digits, so Id 123 displays as "0000000123". Entries with no positive
    /// Id show the first field instead.
    /// </summary>
    public string DisplayId => Id > 0 ? Id.ToString("D10") : Email;

    public string DisplayName => string.IsNullOrEmpty(Nickname) ? DisplayId : Nickname;
}

/// <summary>房间中的模组条目。</summary>
public sealed record ModEntry(string Project, string Version, string Filename, string? Url = null);

/// <summary>房间信息：地址、端口、版本、加载器与模组列表。</summary>
public sealed record RoomInfo(
    string Code, string Address, int Port, string Mc, string Loader,
    IReadOnlyList<ModEntry> Mods, int ExpiresIn = 0, ClientPackInfo? ClientPack = null);

/// <summary>管理网址配置。</summary>
public sealed record StudioConfig(string BaseUrl, string Key)
{
    /// <summary>读取管理网址：仅支持 url，未配置为空。</summary>
    public static StudioConfig Load(string path)
    {
        // File and JSON parsing errors are not caught here, so they reach the caller.
        return Parse(File.ReadAllText(path));
    }

    public static StudioConfig Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing url, or a null value, becomes an empty string. Trailing slashes are removed,
        // so "host/api//" becomes "host/api". Key is always empty.
        string url = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
        return new StudioConfig(url.TrimEnd('/'), "");
    }
}

/// <summary>客户端组装阶段。</summary>
public enum AssembleStep { Resolving, VersionJson, ClientJar, Libraries, Mods, PackDownload, PackInstall, Done }

/// <summary>登录身份：Id 是 UID 的十进制文本。</summary>
public sealed record UserIdentity(string Id, string Nickname, string Token, long Uid);

/// <summary>房间附带的客户端整合包信息。</summary>
public sealed record ClientPackInfo;
