using System.Text.Json;

namespace LORVARA.Multiplayer.Signaling;

/// <summary>
/// 一条信令消息。Root 是独立的副本，处理函数返回后等待方仍可读取。
/// </summary>
public sealed record SignalMessage(string Type, JsonElement Root)
{
    /// <summary>字符串字段；缺失或不是字符串时为 ""。</summary>
    public string Str(string name) =>
        Root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>数字或数字字符串；否则为 0。</summary>
    public long Long(string name)
    {
        if (!Root.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt64(out var n) ? n : 0;
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out var s) ? s : 0;
    }

    public int Int(string name)
    {
        var n = Long(name);
        return n is >= int.MinValue and <= int.MaxValue ? (int)n : 0;
    }
}
