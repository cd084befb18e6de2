/*
 * A sample order API that exercises the documentation attributes. A versioned controller with a
 * folder catalog has three actions over a fixed in-memory list. The DTOs carry Display and
 * FieldMeta attributes, which feed the Swagger descriptions and examples that the tests check.
 * Nothing is stored, and Create only echoes its body back.
 */
using System.ComponentModel.DataAnnotations;
using Asp.Versioning;
using Microsoft.AspNetCore.Mvc;
using Oblalix.Net.Core;

namespace Oblalix.Example.Host;

/// <summary>订单接口。</summary>
[ApiController]
[ApiVersion("1.0")]
[Route("api/v{version:apiVersion}/orders")]
[ApiCatalog("orders")]
public class OrdersController : ControllerBase
{
    /// <summary>
    /// Fixed sample data shared by every request; Query and Legacy return it directly, and Create
    /// never adds to it.
    /// </summary>
    private static readonly OrderDto[] Orders =
    {
        new() { OrderNo = "SO-1001", Amount = 12.5m, Paid = true },
        new() { OrderNo = "SO-1002", Amount = 30m }
    };

    /// <summary>按支付状态查询订单。</summary>
    [HttpGet]
    [ApiCatalog("orders/query")]
    [ApiMetadata(Description = "按支付状态查询订单", Number = "ORD-001", Module = "订单", Owner = "张三",
        ExampleResponse = "[{\"orderNo\":\"SO-1001\",\"amount\":12.5,\"paid\":true}]")]
    public IEnumerable<OrderDto> Query([FromQuery] OrderQueryInput input)
    {
        // A null Paid filter keeps every order; for example Paid=true returns only SO-1001.
        return Orders.Where(o => input.Paid is null || o.Paid == input.Paid);
    }

    /// <summary>创建订单。</summary>
    [HttpPost]
    [ApiMetadata(Description = "创建订单", ExampleRequest = "{\"orderNo\":\"SO-1003\",\"amount\":8,\"paid\":false}",
        ExampleResponse = "created")]
    public OrderDto Create(OrderDto input)
    {
        return input;
    }

    /// <summary>旧版订单列表。</summary>
    [HttpGet("legacy")]
    [ApiMetadata(Description = "旧版订单列表", Stability = ApiMethodStability.Deprecated, DeprecationMessage = "请改用 GET orders")]
    public IEnumerable<OrderDto> Legacy()
    {
        return Orders;
    }
}

public class OrderDto
{
    [Display(Description = "订单号")]
    [FieldMeta(ValueOrigin = "下单接口返回", ExampleValue = "SO-1001")]
    public string OrderNo { get; set; } = "";

    [Display(Description = "金额")]
    [FieldMeta(Tooltip = "单位：元", ExampleValue = "12.5")]
    public decimal Amount { get; set; }

    /// <summary>
    /// Paid has no Display description, so its Swagger description is only the remark line.
    /// </summary>
    [FieldMeta(Remark = "已支付为 true", ExampleValue = "true")]
    public bool Paid { get; set; }
}

public class OrderQueryInput
{
    [Display(Description = "支付状态")]
    [FieldMeta(Tooltip = "不传时返回全部", ExampleValue = "true")]
    public bool? Paid { get; set; }
}
