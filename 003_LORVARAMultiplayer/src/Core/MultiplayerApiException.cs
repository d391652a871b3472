/*
 * Carries failures to the UI in two exception types. MultiplayerApiException holds the server's
 * HTTP status and error code and turns them into a message for the user. MultiplayerException tags
 * a failure with the stage where it happened.
 */
namespace LORVARA.Multiplayer.Core;

/// <summary>对接服务端返回的业务错误（HTTP 非 2xx）。</summary>
public sealed class MultiplayerApiException : Exception
{
    public MultiplayerApiException(int statusCode, string code, string message)
        : base(message)
    {
        StatusCode = statusCode;
        Code = code;
    }

    public int StatusCode { get; }

    /// <summary>
    /// Friendly switches on this code. For codes it does not list, it shows the message, or text
    /// such as 'HTTP 502' when the message is blank.
    /// </summary>
    public string Code { get; }

    /// <summary>面向用户的中文提示（保留服务端文案，按 code 兜底）。</summary>
    public string Friendly => Code switch
    {
        "bad_token" => "登录已失效，请重新登录",
        "bad_credential" => "UID 或密码错误",
        "rate_limited" => "操作过于频繁，请稍后再试",
        "busy" => "服务繁忙，请稍后重试",
        "oauth_unavailable" => "QQ 登录尚未开放，请稍后再试",
        "register_failed" => Message,
        "join_failed" => Message,
        "create_failed" => Message,
        _ => string.IsNullOrWhiteSpace(Message) ? $"HTTP {StatusCode}" : Message
    };
}

/// <summary>可展示给用户的链路失败，按阶段标记。</summary>
public sealed class MultiplayerException : Exception
{
    public MultiplayerException(string stage, string message, Exception? inner = null)
        : base(message, inner)
    {
        Stage = stage;
    }

    /// <summary>
    /// Stage values used in this code include 'oauth' for the QQ login and 'assembler' for host
    /// server start-up.
    /// </summary>
    public string Stage { get; }
}
