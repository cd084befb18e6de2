namespace Oblalix.Net.Core;

/// <summary>
/// 接口稳定性。
/// </summary>
public enum ApiMethodStability
{
    Normal,
    Deprecated
}
