namespace Oblalix.Shared.Hosting.AspNetCore;

/// <summary>
/// Telvofen 常量
/// </summary>
public static class TelvofenConstants
{
    /// <summary>
    /// 匿名用户 Claim 名称
    /// </summary>
    public const string AnonymousUserClaimName = "anonymous_id";
}
