/*
 * Checks a new password against fixed rules in a set order and returns the message of the first
 * rule that fails. It also scores a password from 0 to 4 for a strength bar. Both methods count
 * the same four character classes with ASCII-only regexes.
 */
using System.Text.RegularExpressions;

namespace LORVARA.Multiplayer.Account;

/// <summary>
/// 密码策略校验。
/// 设计：10-64 位 + 至少 3 类字符 + 拒绝常见弱密码表 + 本地强度条。
/// </summary>
public static class PasswordPolicy
{
    // 常见弱密码表（忽略大小写匹配）。
    private static readonly HashSet<string> Weak = new(StringComparer.OrdinalIgnoreCase)
    {
        "1234567890", "12345678901", "123456789012", "password12", "qwertyuiop",
        "abc1234567", "1111111111", "0000000000", "a123456789", "admin12345",
        "iloveyou12", "woaini1314", "5201314520", "qazwsxedc1", "1qaz2wsx3e", "zxcvbnm123"
    };

    /// <summary>校验密码强度与规则；返回 null 表示通过，否则返回用户可读的原因。</summary>
    public static string? Validate(string password, string confirm)
    {
        // Order matters: a mismatch is reported before length, length before classes, and the weak
        // list is consulted only for passwords that pass every other rule.
        if (password != confirm) return "两次输入的密码不一致";
        if (password.Length is < 10 or > 64) return "密码长度需为 10-64 位";
        int classes = 0;
        // The classes are ASCII-only, so letters outside a-z and A-Z, such as accented or CJK
        // characters, count toward the symbol class in the fourth test.
        if (Regex.IsMatch(password, "[a-z]")) classes++;
        if (Regex.IsMatch(password, "[A-Z]")) classes++;
        if (Regex.IsMatch(password, "[0-9]")) classes++;
        if (Regex.IsMatch(password, "[^a-zA-Z0-9]")) classes++;
        if (classes < 3) return "密码需包含大写、小写、数字、符号中的至少 3 类";
        if (Weak.Contains(password)) return "密码过于常见，请更换";
        return null;
    }

    /// <summary>本地强度分级（0-4）：符号类/长度加权。</summary>
    public static int Strength(string password)
    {
        if (password.Length == 0) return 0;
        // Up to five points are possible: one for 12 or more characters and one per class.
        // 'Abcdefgh12!' (11 characters, four classes) scores 4, and 'abcdefghij12' scores 1+2=3. A
        // 12-character password with all four classes reaches 5 and is clamped to 4.
        int score = password.Length >= 12 ? 1 : 0;
        if (Regex.IsMatch(password, "[a-z]")) score++;
        if (Regex.IsMatch(password, "[A-Z]")) score++;
        if (Regex.IsMatch(password, "[0-9]")) score++;
        if (Regex.IsMatch(password, "[^a-zA-Z0-9]")) score++;
        return Math.Clamp(score, 0, 4);
    }
}
