/*
 * Carries an Apifox folder path; the tests show a method's path beats its class's, which beats the
 * first tag.
 */
using System;

namespace Oblalix.Net.Core;

/// <summary>
/// 接口所属的 Apifox 文件夹路径，可标在控制器类或方法上，方法上的优先。
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public class ApiCatalogAttribute : Attribute
{
    public ApiCatalogAttribute(string path)
    {
        Path = path;
    }

    /// <summary>文件夹路径，如 orders/query。</summary>
    public string Path { get; }
}
