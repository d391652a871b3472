// 替身：Windows DPAPI（System.Security.Cryptography.ProtectedData）在 Windows 以外不可用。
// 这里声明 SDK 调用的同名成员，交给 ASP.NET Core Data Protection：密钥放在当前用户的本地应用数据目录下，
// 同一用户在同一台机器上加密的内容由该用户读回。
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

/// <summary>保护范围：只有当前用户。</summary>
public enum DataProtectionScope
{
    /// <summary>
    /// Only CurrentUser is declared here, while the .NET enum also has LocalMachine.
    /// </summary>
    CurrentUser,
}

/// <summary>DPAPI 的替身：Protect / Unprotect。</summary>
public static class ProtectedData
{
    private static readonly Lazy<IDataProtectionProvider> Provider = new(() => DataProtectionProvider.Create(
        new DirectoryInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "lorvara-dpapi"))));

    private static IDataProtector Protector(byte[]? optionalEntropy, DataProtectionScope scope) =>
        Provider.Value.CreateProtector("ProtectedData", scope.ToString(),
            optionalEntropy is null ? "" : Convert.ToHexString(optionalEntropy));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy, scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protector(optionalEntropy, scope).Unprotect(encryptedData);
}
