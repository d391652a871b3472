/*
 * Incremental updater that downloads a signed version.json manifest from a base URL, checks its
 * ECDSA P-256 signature against the embedded key, and compares each listed file's size and SHA-256
 * with the install directory to decide what to download. Main parses options, holds an exclusive
 * lock file under updater/, and undoes any interrupted apply before it dispatches check, apply or
 * repair. Apply downloads changed files into updater/staging with resume and retries, then writes
 * a journal of every path it will touch. It then moves old files into updater/backup/<stamp>/,
 * moves staged files in, deletes listed paths and writes the new version.json last. A failure
 * during that switch restores from backup, and a crash leaves the journal in the applying state so
 * the next run rolls back.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PClonline.Updater;

/// <summary>
/// PClonlineUpdater — PClonline 增量更新器。
///
///   check  --base &lt;url&gt; --dir &lt;安装目录&gt;
///   apply  --base &lt;url&gt; --dir &lt;安装目录&gt; [--restart &lt;exe&gt;] [--wait-pid &lt;pid&gt;]
///   repair --base &lt;url&gt; --dir &lt;安装目录&gt;      （用清单里的 sha256 扫一遍，缺啥补啥）
///
/// 设计要点
///  1. 只落地清单里 sha256 不一致的文件
///  2. 传输是 .gz，落地前逐个核对大小与 sha256
///  3. 每个文件先进 staging → 备份旧文件到 backup/&lt;时间戳&gt;/ → 成功才切换；任一步失败回滚
///  4. 断点续传：.part 用 Range，gz 校验失败自动重下，最多三次
///  5. 日志写 updater/log.txt，回传路径为空字符串的 entry / 空 delete 这类畸形清单会被拒绝
/// </summary>
static class Program
{
    /// <summary>信任的公钥（裸 SubjectPublicKeyInfo，P-256）。</summary>
    const string EmbeddedPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUmyFl/2uJ9zJtHASEdQr+6EEKzjaaPKFmciqkte20nCATR28nGJxzIyUVAN8Y6BjAiiXnZiaV0VHN6F+mkUjag==";

    /// <summary>
    /// Returns the process exit code: 0 for help, success or already up to date, and 1 when an
    /// exception or an unknown command ends the run.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        if (args.Length == 0 || args[0] is "-h" or "--help")
        {
            Console.WriteLine(
                "PClonlineUpdater — PClonline 增量更新器\r\n\r\n" +
                "  check  --base <url> --dir <安装目录>\r\n" +
                "  apply  --base <url> --dir <安装目录> [--restart <exe>] [--wait-pid <pid>] [--force]\r\n" +
                "  repair --base <url> --dir <安装目录>\r\n\r\n" +
                "退出码：0 成功/已最新，1 失败");
            return 0;
        }

        var cmd = args[0].ToLowerInvariant();
        var opt = ParseOptions(args.Skip(1).ToArray());
        // Without --dir the updater's own folder is used; the path is made absolute so ResolveSafe
        // compares full paths against full paths.
        var dir = Path.GetFullPath(opt.GetValueOrDefault("dir") ?? AppContext.BaseDirectory);
        var baseUrl = opt.GetValueOrDefault("base") ?? "";
        // The log path is set before anything can call Log, and its folder is created so the first
        // append has somewhere to go.
        _logPath = opt.GetValueOrDefault("log") ?? Path.Combine(dir, "updater", "log.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);

        FileStream? gate = null;
        try
        {
            if (dir == "") throw new ArgumentException("缺少 --dir");
            if (cmd is "check" or "apply" or "repair" && !baseUrl.EndsWith('/')) baseUrl += "/";
            // The returned stream is the lock itself; it stays open for the whole command and is
            // released in the finally block.
            if (cmd is "check" or "apply" or "repair") gate = AcquireUpdateLock(dir);
            // Runs before check as well, so hashes are never compared against a half-switched
            // directory.
            if (cmd is "check" or "apply" or "repair") await ResumePendingRollbackAsync(dir);

            return cmd switch
            {
                "check" => await CheckAsync(baseUrl, dir),
                "apply" => await ApplyAsync(baseUrl, dir, opt),
                "repair" => await ApplyAsync(baseUrl, dir, opt, repair: true),
                "key" => PrintEmbeddedKey(),
                _ => Fail("未知命令：" + cmd),
            };
        }
        catch (Exception ex)
        {
            // Every failure ends here as a single log line and exit code 1; the stack trace is not
            // recorded.
            Log("[ERROR] " + ex.Message);
            return 1;
        }
        finally
        {
            gate?.Dispose();
        }
    }

    /// <summary>文件锁：防止两个更新器同时裁剪同一个目录。</summary>
    static FileStream AcquireUpdateLock(string dir)
    {
        // Retries an exclusive open of updater/.update.lock every 200 ms for up to 30 seconds. The
        // open handle is the lock and the file's contents are never used.
        var lockPath = Path.Combine(dir, "updater", ".update.lock");
        Directory.CreateDirectory(Path.GetDirectoryName(lockPath)!);
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            // FileShare.None makes a second open fail with IOException while another process holds
            // the handle.
            try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { Thread.Sleep(200); }
        }
        throw new InvalidOperationException("另一个更新实例正在运行，请稍后重试");
    }

    // ------------------------------------------------------------------ check

    static async Task<int> CheckAsync(string baseUrl, string dir)
    {
        // The manifest fetch includes signature and path validation, so check also exits with 1 on
        // a bad manifest.
        var (manifest, _) = await FetchManifestAsync(baseUrl);
        var local = LoadLocalVersion(dir);
        // A missing or unreadable local version.json counts as an available update.
        var hasUpdate = local == null || CompareVersion(manifest.Version, local) > 0;
        // Counts compressed bytes where the manifest gives them, so this is the expected transfer
        // size, not the installed size.
        var totalBytes = await SumPendingBytesAsync(manifest, dir);
        Log($"[check] 本地 {local ?? "(无)"} → 远端 {manifest.Version}，待下载 {totalBytes} 字节，hasUpdate={hasUpdate}");
        // Prints one hand-built JSON line, for example
        // {"hasUpdate":true,"localVersion":"1.2.0","remoteVersion":"1.3.0","downloadBytes":4096},
        // with strings quoted by J.
        Console.WriteLine(
            $"{{\"hasUpdate\":{(hasUpdate ? "true" : "false")}," +
            $"\"localVersion\":{(local == null ? "null" : J(local))}," +
            $"\"remoteVersion\":{J(manifest.Version)}," +
            $"\"downloadBytes\":{totalBytes}}}");
        return 0;
    }

    // ------------------------------------------------------------------ apply

    static async Task<int> ApplyAsync(string baseUrl, string dir, Dictionary<string, string> opt, bool repair = false)
    {
        // --wait-pid lets a caller pass its own process id so its files are released before they
        // are replaced; a non-numeric value is ignored.
        var waitPid = opt.GetValueOrDefault("wait-pid");
        if (waitPid != null && int.TryParse(waitPid, out var pid))
        {
            try
            {
                // GetProcessById throws ArgumentException when no such process is running, which
                // is treated as already exited.
                using var p = Process.GetProcessById(pid);
                Log($"[apply] 等待进程 {pid} 退出…");
                // Waits at most two minutes; on timeout the update goes ahead and may then fail on
                // locked files.
                await p.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
            }
            catch (ArgumentException) { /* 已退出 */ }
            catch (OperationCanceledException) { Log("[apply] 等待超时，继续尝试更新"); }
        }

        var (manifest, manifestRaw) = await FetchManifestAsync(baseUrl);
        var localVersion = LoadLocalVersion(dir);
        // --force, like repair, skips the version gate; unchanged files are still skipped by the
        // hash check below.
        var force = opt.ContainsKey("force");
        // repair 不看版本号，靠每个文件的哈希去逐个比对
        if (!repair && !force && localVersion != null && CompareVersion(manifest.Version, localVersion) <= 0)
        {
            Log($"[apply] 已是最新：本地 {localVersion} ≥ 远端 {manifest.Version}");
            Console.WriteLine("UP_TO_DATE " + localVersion);
            return 0;
        }

        // 逐文件比对哈希，真正需要下的才动手
        var pending = new List<ManifestFile>();
        long total = 0;
        foreach (var f in manifest.Files)
        {
            // ResolveSafe throws if the manifest path would land outside the install directory.
            var local = ResolveSafe(dir, f.Path);
            // Length is compared first, so a file of the wrong size is never hashed; HashAsync
            // yields lowercase hex.
            var same = File.Exists(local) && new FileInfo(local).Length == f.Size
                       && await HashAsync(local) == f.Sha256;
            if (!same) { pending.Add(f); total += f.Size; }
        }
        Log($"[apply] {localVersion ?? "(无)"} → {manifest.Version}；需更新 {pending.Count}/{manifest.Files.Count} 个文件，共 {total} 字节");
        foreach (var f in pending) Log($"  ↓ {f.Path} ({f.Size:N0} B)");

        // ---------- 下载到 staging ----------
        var staging = Path.Combine(dir, "updater", "staging");
        // Staging is wiped per run, so .part files from an earlier run are not resumed; resume
        // works across the retries within one run.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);

        foreach (var f in pending)
        {
            var dest = ResolveSafe(staging, f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The file URL is relative to the base; its .gz suffix decides whether the download is
            // decompressed.
            await DownloadWithResumeAsync(baseUrl + f.Url, dest, f.Size, f.Sha256);
            Log($"  ✓ {f.Path}");
        }

        // ---------- 原子切换：旧文件整体搬到 backup/<时间戳>/ ----------
        var entries = new List<JournalEntry>();
        // Existed records whether the path held a file before the switch; Rollback deletes paths
        // that were absent before and restores those that were present.
        foreach (var f in pending) entries.Add(new JournalEntry(f.Path, File.Exists(ResolveSafe(dir, f.Path))));
        foreach (var p in manifest.Delete) entries.Add(new JournalEntry(p, File.Exists(ResolveSafe(dir, p))));
        // version.json is always listed so the old one is backed up and restored with the files it
        // describes.
        entries.Add(new JournalEntry("version.json", File.Exists(Path.Combine(dir, "version.json"))));

        // Local time to the second names the backup folder; the same stamp goes into the journal
        // so a later run can find it.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var backupDir = Path.Combine(dir, "updater", "backup", stamp);
        var journalPath = Path.Combine(dir, "updater", "journal.json");
        // The journal is written in the applying state before any file moves, so a crash anywhere
        // in the switch is rolled back on the next start.
        WriteJournal(journalPath, new Journal("applying", stamp, localVersion, manifest.Version, entries));

        try
        {
            // Originals are moved, not copied, so each pending path is empty before the staged
            // file lands there.
            foreach (var e in entries.Where(x => x.Existed))
            {
                var now = ResolveSafe(dir, e.Rel);
                var bak = ResolveSafe(backupDir, e.Rel);
                Directory.CreateDirectory(Path.GetDirectoryName(bak)!);
                File.Move(now, bak, true);
            }
            foreach (var f in pending)
            {
                var src = ResolveSafe(staging, f.Path);
                var now = ResolveSafe(dir, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(now)!);
                File.Move(src, now, true);
            }
            // Paths on the delete list were already moved to backup above, so this only removes
            // files that appeared after the backup loop.
            foreach (var p in manifest.Delete)
            {
                var now = ResolveSafe(dir, p);
                if (File.Exists(now)) File.Delete(now);
            }
            var newManifestPath = Path.Combine(dir, "version.json");
            var tmp = newManifestPath + ".tmp";
            // The exact signed bytes are stored, and the temporary file is moved into place so
            // version.json is never half-written; it goes last, after every file is in place.
            await File.WriteAllBytesAsync(tmp, manifestRaw);
            File.Move(tmp, newManifestPath, true);

            // A done journal is simply deleted on the next start instead of triggering a rollback.
            WriteJournal(journalPath, new Journal("done", stamp, localVersion, manifest.Version, entries));
            Log($"[apply] 完成：{localVersion ?? "(无)"} → {manifest.Version}");
        }
        catch (Exception ex)
        {
            Log("[apply] 落地失败，开始回滚：" + ex.Message);
            // Restores from this run's backup and rethrows, so Main logs the error and returns 1.
            Rollback(dir, backupDir, entries);
            throw;
        }

        // ---------- 收尾 ----------
        Cleanup(dir, backupDir, journalPath, staging);

        // The program is launched only if the path exists, through the shell, with the install
        // directory as working directory.
        var restart = opt.GetValueOrDefault("restart");
        if (restart is { Length: > 0 } && File.Exists(restart))
        {
            Log("[apply] 重新启动：" + restart);
            Process.Start(new ProcessStartInfo(restart) { WorkingDirectory = dir, UseShellExecute = true });
        }
        // Callers can tell the outcome by the first stdout token: UPDATED or UP_TO_DATE.
        Console.WriteLine("UPDATED " + manifest.Version);
        return 0;
    }

    // ------------------------------------------------------------------ 工具

    static async Task<(Manifest, byte[])> FetchManifestAsync(string baseUrl)
    {
        // One millisecond timestamp is added to both requests as a query string so caches return
        // fresh copies of the manifest and its signature.
        var stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var raw = await Http.GetByteArrayAsync($"{baseUrl}version.json?t={stamp}");
        // The signature file is base64 text; Trim drops a trailing newline.
        var sig = (await Http.GetStringAsync($"{baseUrl}version.json.sig?t={stamp}")).Trim();
        // The raw bytes are checked before they are parsed, so unsigned content is never
        // interpreted.
        if (!VerifySignature(raw, sig))
            throw new CryptographicException("清单签名校验失败，已拒绝本次更新");

        var m = ParseManifest(raw);
        // A manifest without files is rejected even if its signature is valid.
        if (m.Files.Count == 0) throw new InvalidDataException("清单里没有任何文件");
        foreach (var f in m.Files)
        {
            // Paths are checked here and again by ResolveSafe when they are used.
            if (!IsSafeRelative(f.Path)) throw new InvalidDataException("清单包含非法路径：" + f.Path);
            if (string.IsNullOrEmpty(f.Url)) throw new InvalidDataException("清单缺少 url：" + f.Path);
        }
        foreach (var d in m.Delete)
            if (!IsSafeRelative(d)) throw new InvalidDataException("删除列表包含非法路径：" + d);

        Log($"[manifest] {m.Version}，{m.Files.Count} 个文件，签名校验通过");
        return (m, raw);
    }

    static bool VerifySignature(byte[] data, string signatureBase64)
    {
        // Verifies an ECDSA signature over the SHA-256 of the raw bytes. VerifyData's default
        // format expects r||s, 64 bytes for P-256, and a signature that is not valid base64 throws
        // FormatException instead of returning false.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(EmbeddedPublicKey), out _);
        return ecdsa.VerifyData(data, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// version, and path, size and sha256 per file, are required and throw if absent; gzsize
    /// defaults to 0 and url to "".
    /// </summary>
    static Manifest ParseManifest(byte[] raw)
    {
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        var version = root.GetProperty("version").GetString() ?? throw new InvalidDataException("清单缺少 version");
        var files = new List<ManifestFile>();
        if (root.TryGetProperty("files", out var arr))
            foreach (var f in arr.EnumerateArray())
                files.Add(new ManifestFile(
                    f.GetProperty("path").GetString()!,
                    f.GetProperty("size").GetInt64(),
                    f.TryGetProperty("gzsize", out var gz) ? gz.GetInt64() : 0,
                    f.GetProperty("sha256").GetString()!,
                    f.TryGetProperty("url", out var u) ? u.GetString() ?? "" : ""));
        // A missing delete array gives an empty list.
        var del = new List<string>();
        if (root.TryGetProperty("delete", out var dels))
            foreach (var d in dels.EnumerateArray()) del.Add(d.GetString()!);
        return new Manifest(version, files, del);
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable, not JSON or lacks a version; callers
    /// treat null as "needs update".
    /// </summary>
    static string? LoadLocalVersion(string dir)
    {
        var p = Path.Combine(dir, "version.json");
        if (!File.Exists(p)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(p));
            return doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Downloads into dest.part, decompresses to dest.raw for .gz URLs, checks size and SHA-256 of
    /// the decompressed bytes, and only then moves the result onto dest.
    /// </summary>
    static async Task DownloadWithResumeAsync(string url, string dest, long expectedSize, string expectedSha)
    {
        var gz = url.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
        var part = dest + ".part";
        var raw = dest + ".raw";
        // The first two failures are logged and retried; a failure on the third attempt propagates
        // its own exception.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // An existing .part is resumed with a Range header of bytes=have-, for example
                // bytes=1000- after 1000 bytes.
                var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                    using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                    // A 200 means the server ignored the range and sent the whole body, so the
                    // .part is recreated from its start instead of appended.
                    if (resp.StatusCode == System.Net.HttpStatusCode.OK) have = 0; // 服务器没给断点范围，整包重下
                    if (resp.StatusCode is not System.Net.HttpStatusCode.OK and not System.Net.HttpStatusCode.PartialContent)
                        throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
                    await using var fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 81920, true);
                    await resp.Content.CopyToAsync(fs);
                }

                var source = part;
                if (gz)
                {
                    // The .raw file is rebuilt from the complete .part on every attempt.
                    if (File.Exists(raw)) File.Delete(raw);
                    await using (var input = File.OpenRead(part))
                    await using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                    await using (var output = File.Create(raw))
                        await gzip.CopyToAsync(output);
                    source = raw;
                }

                // Manifest Size and Sha256 describe the uncompressed file, so for .gz downloads
                // they are checked against the .raw output.
                var len = new FileInfo(source).Length;
                if (len != expectedSize)
                    throw new InvalidDataException($"{Path.GetFileName(dest)} 大小不符：{len} 不等于 {expectedSize}");
                if (!string.Equals(await HashAsync(source), expectedSha, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"{Path.GetFileName(dest)} sha256 不符");

                // For plain downloads the .part itself becomes dest; for .gz the leftover .part is
                // removed afterwards.
                File.Move(source, dest, true);
                if (gz && File.Exists(part)) File.Delete(part);
                return;
            }
            catch (Exception ex) when (attempt < 3)
            {
                Log($"  ! 下载失败（第 {attempt} 次）：{ex.Message}，重试");
                // Only a size or hash mismatch discards partial files; network errors keep the
                // .part so the next attempt resumes.
                if (ex is InvalidDataException)
                {
                    try { if (File.Exists(part)) File.Delete(part); if (File.Exists(raw)) File.Delete(raw); } catch { }
                }
                // Backs off 800 ms after the first failure and 1600 ms after the second.
                await Task.Delay(800 * attempt);
            }
        }
        throw new InvalidDataException($"{Path.GetFileName(dest)} 下载失败");
    }

    /// <summary>启动时：上次若在 applying 阶段崩了，把备份还原回去。</summary>
    static async Task ResumePendingRollbackAsync(string dir)
    {
        // A journal that cannot be read is treated as absent and deleted without a rollback.
        var journalPath = Path.Combine(dir, "updater", "journal.json");
        if (!File.Exists(journalPath)) return;
        Journal? j; try { j = ReadJournal(journalPath); } catch { j = null; }
        if (j is { State: "applying" })
        {
            Log("[rollback] 上次更新未完成，回滚到 " + (j.PrevVersion ?? "(无)"));
            // The journal's stamp locates the backup folder written by the interrupted run.
            Rollback(dir, Path.Combine(dir, "updater", "backup", j.BackupStamp), j.Entries);
        }
        File.Delete(journalPath);
    }

    static void Rollback(string dir, string backupDir, List<JournalEntry> entries)
    {
        // Each entry is handled separately; an exception is logged and the loop continues with the
        // next path.
        foreach (var e in entries)
        {
            try
            {
                var now = ResolveSafe(dir, e.Rel);
                var bak = ResolveSafe(backupDir, e.Rel);
                // Example: a.dll existed and was moved to backup, then the new a.dll landed; the
                // backup copy is moved back over it.
                if (File.Exists(bak))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(now)!);
                    File.Move(bak, now, true);
                }
                else if (!e.Existed && File.Exists(now))
                {
                    File.Delete(now); // 原本不存在的文件，切换后才产生的，删掉
                }
                else if (e.Existed && !File.Exists(bak))
                {
                    // 备份没了：这条文件无法恢复，要靠后续 repair 从清单重新下载。
                    Log($"[rollback] {e.Rel} 缺少备份，无法恢复，需要走 repair");
                }
            }
            catch (Exception ex) { Log("[rollback] " + e.Rel + " 恢复失败：" + ex.Message); }
        }
        Log("[rollback] 完成");
    }

    static void Cleanup(string dir, string backupDir, string journalPath, string staging)
    {
        try
        {
            // Deleting the journal first means a later failure here cannot trigger a rollback of a
            // finished update.
            File.Delete(journalPath);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            // 只保留最近一份备份
            var bakRoot = Path.Combine(dir, "updater", "backup");
            // Every backup folder except this run's is removed.
            if (Directory.Exists(bakRoot))
                foreach (var d in Directory.GetDirectories(bakRoot).Where(d => d != backupDir))
                    Directory.Delete(d, true);
        }
        catch (Exception ex) { Log("[cleanup] " + ex.Message); }
    }

    /// <summary>
    /// Uses the same unchanged-file test as ApplyAsync; for example a changed file with size 10,000
    /// and gzsize 3,000 adds 3,000.
    /// </summary>
    static async Task<long> SumPendingBytesAsync(Manifest m, string dir)
    {
        long sum = 0;
        foreach (var f in m.Files)
        {
            var local = ResolveSafe(dir, f.Path);
            var same = File.Exists(local) && new FileInfo(local).Length == f.Size
                       && await HashAsync(local) == f.Sha256;
            if (!same) sum += f.GzSize > 0 ? f.GzSize : f.Size;
        }
        return sum;
    }

    static int CompareVersion(string a, string b)
    {
        // Takes the part before the first '-' and splits it on dots; a piece that is not an
        // integer counts as 0, and missing pieces count as 0 below.
        static int[] Parts(string v)
        {
            var core = v.Split('-')[0];
            return core.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
        }
        var pa = Parts(a); var pb = Parts(b);
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : 0; var y = i < pb.Length ? pb[i] : 0;
            // Numeric comparison, so "1.10" ranks above "1.9" because 10 > 9.
            if (x != y) return x.CompareTo(y);
        }
        // Same numbers: "1.2" equals "1.2.0", a prerelease such as "1.2.0-rc1" ranks below its
        // release, and two prereleases compare by their suffix.
        static string? Pre(string v) => v.IndexOf('-') is var i and >= 0 ? v[(i + 1)..] : null;
        var (qa, qb) = (Pre(a), Pre(b));
        // For a="1.2.0" and b="1.2.0-rc1": qa is null and qb is "rc1", so true.CompareTo(false)
        // returns 1 and the release ranks higher.
        if (qa == null || qb == null) return (qa == null).CompareTo(qb == null);
        // Suffixes compare as plain strings, character by character, ignoring case.
        return string.Compare(qa, qb, StringComparison.OrdinalIgnoreCase);
    }

    static string ResolveSafe(string root, string relative)
    {
        // Converts forward slashes and lets GetFullPath fold any ".." before the prefix check; for
        // example root C:\app and "bin/x.dll" give C:\app\bin\x.dll.
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        var rootFull = Path.GetFullPath(root);
        return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
            ? full : throw new InvalidDataException("路径越界：" + relative);
    }

    static bool IsSafeRelative(string p)
    {
        // The colon test rejects drive-letter paths such as "C:x" and alternate data stream names.
        if (string.IsNullOrWhiteSpace(p) || Path.IsPathRooted(p) || p.Contains(':')) return false;
        // Rejects "..", "." and empty segments, so "lib/../x", "a//b" and a leading or trailing
        // slash all fail.
        return !p.Split(['/', '\\']).Any(s => s is ".." or "." or "");
    }

    static async Task<string> HashAsync(string path)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(fs);
        // Returns 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    static void WriteJournal(string path, Journal j)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes the same field names ReadJournal expects, with strings quoted by J.
        var sb = new StringBuilder("{\"state\":").Append(J(j.State));
        sb.Append(",\"backupStamp\":").Append(J(j.BackupStamp));
        sb.Append(",\"prevVersion\":").Append(j.PrevVersion == null ? "null" : J(j.PrevVersion));
        sb.Append(",\"version\":").Append(J(j.Version));
        sb.Append(",\"entries\":[");
        for (var i = 0; i < j.Entries.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append("{\"rel\":").Append(J(j.Entries[i].Rel)).Append(",\"existed\":").Append(j.Entries[i].Existed ? "true" : "false").Append('}');
        }
        sb.Append("]}");
        // The file is overwritten in place.
        File.WriteAllText(path, sb.ToString());
    }

    static Journal ReadJournal(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = doc.RootElement;
        var entries = new List<JournalEntry>();
        if (root.TryGetProperty("entries", out var arr))
            foreach (var e in arr.EnumerateArray())
                entries.Add(new JournalEntry(e.GetProperty("rel").GetString()!, e.GetProperty("existed").GetBoolean()));
        // prevVersion may be absent or JSON null, both of which become null; the other fields are
        // required.
        return new Journal(
            root.GetProperty("state").GetString()!,
            root.GetProperty("backupStamp").GetString()!,
            root.TryGetProperty("prevVersion", out var pv) && pv.ValueKind != JsonValueKind.Null ? pv.GetString() : null,
            root.GetProperty("version").GetString()!,
            entries);
    }

    static string J(string? s)
    {
        if (s == null) return "null";
        var sb = new StringBuilder("\"");
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// The key command prints the embedded key without taking the lock or needing a base URL.
    /// </summary>
    static int PrintEmbeddedKey()
    {
        Console.WriteLine(EmbeddedPublicKey);
        return 0;
    }

    /// <summary>
    /// Reads "--name value" pairs with case-insensitive keys; a flag followed by nothing or by
    /// another "--" token gets "". Example: --force --dir C:\app gives force="" and dir="C:\app". A
    /// repeated key keeps its last value, and tokens not following a key are skipped.
    /// </summary>
    static Dictionary<string, string> ParseOptions(string[] args)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) continue;
            var key = args[i][2..];
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) d[key] = args[++i];
            else d[key] = "";
        }
        return d;
    }

    /// <summary>
    /// One shared client for all requests. AutomaticDecompression only undoes Content-Encoding; .gz
    /// files are decompressed separately in DownloadWithResumeAsync.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    })
    {
        // The 2 MiB buffer cap applies to buffered reads such as the manifest and signature
        // fetches, not to the streamed file downloads.
        Timeout = TimeSpan.FromSeconds(120),
        MaxResponseContentBufferSize = 2 * 1024 * 1024,
    };

    /// <summary>
    /// GzSize 0 means no compressed size was given; Url is relative to the base URL.
    /// </summary>
    sealed record ManifestFile(string Path, long Size, long GzSize, string Sha256, string Url);
    sealed record Manifest(string Version, List<ManifestFile> Files, List<string> Delete);
    /// <summary>
    /// Rel is a manifest-style relative path; Existed tells whether it held a file before the
    /// switch.
    /// </summary>
    sealed record JournalEntry(string Rel, bool Existed);
    sealed record Journal(string State, string BackupStamp, string? PrevVersion, string Version, List<JournalEntry> Entries);

    /// <summary>
    /// Empty until Main sets it; until then file appends fail and are ignored.
    /// </summary>
    static string _logPath = "";
    static int Fail(string msg) { Log("[ERROR] " + msg); return 1; }
    static void Log(string msg)
    {
        var line = $"{DateTime.Now:HH:mm:ss} {msg}";
        Console.WriteLine(line);
        // Log file errors are swallowed so logging never aborts an update; each line is also
        // written to the console.
        try { File.AppendAllText(_logPath, line + "\r\n"); } catch { }
    }
}
