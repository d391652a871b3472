/*
 * Keeps one saved login per machine. Save serialises UID, nickname, token and a Unix-seconds
 * timestamp, seals those bytes with Windows DPAPI for the current user, and writes them as Base64
 * inside a small JSON wrapper. Load reverses each step, and Clear deletes the file. All three work
 * out the file location afresh through FilePath. Load and Save log failures and swallow them,
 * while Clear rethrows.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LORVARA.Multiplayer.Core;

namespace LORVARA.Multiplayer.Account;

/// <summary>持久化的登录态。</summary>
/// <param name="Uid">账号 UID。</param>
public sealed record StoredAccount(long Uid, string Nickname, string Token, long SavedAt)
{
    /// <summary>界面显示用的 ID：无 UID 时为空。</summary>
    public string DisplayId => Uid > 0 ? Uid.ToString() : "";
}

/// <summary>
/// 本机登录态存储。
///
/// 落盘只存 UID、昵称与令牌，并封进 DPAPI，按当前 Windows 账户绑定。
/// </summary>
public static class AccountStore
{
    private static string FilePath
    {
        get
        {
            // An existing file is searched for under the program directory first and then under
            // the working directory, so a file beside either one is found; the first hit wins.
            var bases = new[] { AppContext.BaseDirectory, Environment.CurrentDirectory };
            foreach (var baseDir in bases)
            {
                var path = Path.Combine(baseDir, "mcstudio", "multiplayer-account.json");
                if (File.Exists(path)) return path;
            }
            // If neither directory holds the file, the mcstudio folder is created under the
            // program directory so a later write has a target; CreateDirectory does nothing when
            // the folder already exists.
            var primary = Path.Combine(bases[0], "mcstudio");
            Directory.CreateDirectory(primary);
            return Path.Combine(primary, "multiplayer-account.json");
        }
    }

    public static StoredAccount? Load()
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            string? token;
            // Only the sealed layout is read. A root without enc, or with a null or empty enc,
            // yields null as if nobody had logged in, and an enc that is not a string throws into
            // the catch below.
            if (root.TryGetProperty("enc", out var encEl) && encEl.GetString() is { Length: > 0 } enc)
            {
                // Broken Base64, altered bytes, or data sealed under another Windows user throw
                // here and end in the catch, which returns null.
                using var inner = JsonDocument.Parse(
                    ProtectedData.Unprotect(Convert.FromBase64String(enc), null, DataProtectionScope.CurrentUser));
                var r = inner.RootElement;
                long uid = r.TryGetProperty("uid", out var up) && up.ValueKind == JsonValueKind.Number
                    ? up.GetInt64() : 0;
                token = r.TryGetProperty("token", out var tp) ? tp.GetString() : null;
                // A record without a positive numeric uid, or with a blank token, counts as no
                // login. Nickname and saved_at are optional and fall back to an empty string and
                // 0.
                if (uid <= 0 || string.IsNullOrWhiteSpace(token)) return null;
                return new StoredAccount(uid,
                    r.TryGetProperty("nickname", out var np) ? np.GetString() ?? "" : "",
                    token,
                    r.TryGetProperty("saved_at", out var sp) && sp.ValueKind == JsonValueKind.Number
                        ? sp.GetInt64() : 0);
            }
            return null;
        }
        catch (Exception ex)
        {
            // Every read failure is logged and reported to the caller as null, so the caller goes
            // on as logged out.
            Log.Write($"读取本地账号失败：{ex.Message}");
            return null;
        }
    }

    public static void Save(long uid, string nickname, string token)
    {
        try
        {
            // The anonymous type's member names become the inner JSON keys uid, nickname, token
            // and saved_at that Load looks up, so both sides must change together.
            var innerJson = JsonSerializer.SerializeToUtf8Bytes(new
            {
                uid, nickname, token,
                saved_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
            var enc = ProtectedData.Protect(innerJson, null, DataProtectionScope.CurrentUser);
            // The outer file holds only a version number and the Base64 of the sealed bytes, and
            // File.WriteAllText replaces any earlier file whole.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new
            {
                version = 1,
                enc = Convert.ToBase64String(enc)
            }));
        }
        catch (Exception ex)
        {
            // Unlike Clear, a failed save is only logged, so the caller cannot tell that the login
            // was not kept.
            Log.Write($"保存登录态失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Errors such as a locked file are logged and rethrown, so the caller knows the token file
    /// survived.
    /// </summary>
    public static void Clear()
    {
        try
        {
            var path = FilePath;
            // A missing file counts as already cleared.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            Log.Write($"清除登录态失败：{ex.Message}");
            throw;
        }
    }
}
