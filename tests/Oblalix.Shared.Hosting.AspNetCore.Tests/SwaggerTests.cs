/*
 * Checks the example host's Swagger document and the custom filters behind it. A class fixture
 * starts the host once and parses swagger.json, and most tests read that shared document. The
 * other tests start a host with an authority or call a helper directly. Some apply
 * ApiCatalogOperationFilter, ApiMetadataOperationFilter and FieldMetaSchemaFilter to hand-built
 * objects, using contexts taken from the private Probe class.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.OpenApi;
using Oblalix.Example.Host;
using Oblalix.Net.Core;
using Swashbuckle.AspNetCore.SwaggerGen;
using Xunit;

namespace Oblalix.Shared.Hosting.AspNetCore.Tests;

/// <summary>The example host's swagger.json, read once for the document tests.</summary>
public sealed class ExampleSwaggerDocument : IAsyncLifetime
{
    private WebApplicationFactory<ExampleHostModule>? _host;

    public JsonNode Document { get; private set; } = null!;

    /// <summary>
    /// Any missing key makes the chain throw on the next index rather than return null.
    /// </summary>
    public JsonNode Operation(string path, string method) => Document["paths"]![path]![method]!;

    public JsonNode OrderProperty(string name) => Document["components"]!["schemas"]!["Oblalix.Example.Host.OrderDto"]!["properties"]![name]!;

    public async Task InitializeAsync()
    {
        _host = TestSupport.StartExample();
        // The v1 document is fetched once; the tests share it and must not modify it.
        Document = JsonNode.Parse(await _host.CreateClient().GetStringAsync("/swagger/v1/swagger.json"))!;
    }

    public async Task DisposeAsync() => await _host!.DisposeAsync();
}

public class SwaggerTests(ExampleSwaggerDocument swagger) : IClassFixture<ExampleSwaggerDocument>
{
    [Fact]
    public void Document_has_title_full_name_schema_ids_and_xml_summaries()
    {
        Assert.Equal(ExampleHostModule.ApiTitle, (string?)swagger.Document["info"]!["title"]);
        Assert.NotNull(swagger.Document["components"]!["schemas"]!["Oblalix.Example.Host.OrderDto"]);
        Assert.Equal("按支付状态查询订单。", (string?)swagger.Operation("/api/v1/orders", "get")["summary"]);
        Assert.Equal("订单接口。", (string?)swagger.Document["tags"]!.AsArray().Single(t => (string?)t!["name"] == "Orders")!["description"]);
    }

    [Fact]
    public async Task Document_with_auth_carries_the_oauth_scheme_under_the_authority()
    {
        // An authority with a path segment; the expected URLs keep that segment before the connect
        // endpoints.
        await using var host = TestSupport.StartExample(settings: ("AuthServer:Authority", "https://auth.example.com/sso"));
        var document = JsonNode.Parse(await host.CreateClient().GetStringAsync("/swagger/v1/swagger.json"))!;

        var flow = document["components"]!["securitySchemes"]!["oauth2"]!["flows"]!["authorizationCode"]!;
        Assert.Equal("https://auth.example.com/sso/connect/myauthorize", (string?)flow["authorizationUrl"]);
        Assert.Equal("https://auth.example.com/sso/connect/token", (string?)flow["tokenUrl"]);
        Assert.Equal("示例服务", (string?)flow["scopes"]!["ExampleService"]);
        // The global security requirement lists every scope key for the oauth2 scheme.
        Assert.Equal("ExampleService", (string?)document["security"]![0]!["oauth2"]![0]);
        Assert.NotNull(document["paths"]!["/api/v1/orders"]);
    }

    [Fact]
    public void Auth_without_authority_fails_with_its_message()
    {
        var context = TestSupport.Context((SwaggerConfigurationHelper.AuthorityConfigKey, " "));

        var error = Assert.Throws<InvalidOperationException>(() =>
            SwaggerConfigurationHelper.ConfigureWithAuth(context, new Dictionary<string, string>(), "title"));
        Assert.Equal(SwaggerConfigurationHelper.MissingAuthorityMessage, error.Message);
    }

    [Fact]
    public void Apifox_folder_comes_from_method_then_class_catalog()
    {
        // GET has a method-level catalog; POST has none, so it takes the controller's.
        Assert.Equal("orders/query", (string?)swagger.Operation("/api/v1/orders", "get")["x-apifox-folder"]);
        Assert.Equal("orders", (string?)swagger.Operation("/api/v1/orders", "post")["x-apifox-folder"]);
    }

    [Fact]
    public void Apifox_folder_falls_back_to_first_tag_then_default()
    {
        // Probe.Plain has no catalog on either the method or the class, so only the operation's
        // tags can decide the folder.
        var tagged = new OpenApiOperation { Tags = new HashSet<OpenApiTagReference> { new("Billing") } };
        new ApiCatalogOperationFilter().Apply(tagged, FilterContext(nameof(Probe.Plain)));
        var untagged = new OpenApiOperation();
        new ApiCatalogOperationFilter().Apply(untagged, FilterContext(nameof(Probe.Plain)));

        // The first tag gives Tags/Billing; no tags at all give the fixed default others/initial.
        Assert.Equal("\"Tags/Billing\"", ((JsonNodeExtension)tagged.Extensions!["x-apifox-folder"]).Node.ToJsonString());
        Assert.Equal("\"others/initial\"", ((JsonNodeExtension)untagged.Extensions!["x-apifox-folder"]).Node.ToJsonString());
    }

    [Fact]
    public void Api_metadata_fills_description_deprecation_examples_and_parameters()
    {
        var query = swagger.Operation("/api/v1/orders", "get");
        // Description, then one line each for Number, Module and Owner, joined with newlines; the
        // parameter description is the Display description plus a tooltip line.
        Assert.Equal("按支付状态查询订单\n*接口编号*：ORD-001\n*所属模块*：订单\n*负责人*：张三", (string?)query["description"]);
        Assert.Equal("支付状态\n*提示*：不传时返回全部", (string?)query["parameters"]![0]!["description"]);
        // ExampleResponse JSON is parsed, so the example is an array whose first item has orderNo.
        Assert.Equal("SO-1001", (string?)query["responses"]!["200"]!["content"]!["application/json"]!["example"]![0]!["orderNo"]);

        var create = swagger.Operation("/api/v1/orders", "post");
        Assert.Equal("SO-1003", (string?)create["requestBody"]!["content"]!["application/json"]!["example"]!["orderNo"]);
        // Text that is not JSON, such as created, is kept as a string example.
        Assert.Equal("created", (string?)create["responses"]!["200"]!["content"]!["application/json"]!["example"]);

        var legacy = swagger.Operation("/api/v1/orders/legacy", "get");
        Assert.True((bool?)legacy["deprecated"]);
        // Stability and the deprecation message are appended as the last two lines.
        Assert.EndsWith("*稳定性*：Deprecated\n*废弃说明*：请改用 GET orders", (string?)legacy["description"]);
    }

    [Fact]
    public void Api_metadata_keeps_existing_text_and_only_fills_success_responses()
    {
        // An existing description plus a 201 and a 400 response, to see what the filter keeps and
        // which responses it fills.
        var operation = new OpenApiOperation
        {
            Description = "existing",
            Responses = new OpenApiResponses { ["201"] = new OpenApiResponse(), ["400"] = new OpenApiResponse() }
        };

        new ApiMetadataOperationFilter().Apply(operation, FilterContext(nameof(Probe.Flagged)));

        // Summary is set from Description, which is also appended after a blank line to the
        // existing description.
        Assert.Equal("flagged", operation.Summary);
        Assert.Equal("existing" + Environment.NewLine + Environment.NewLine + "flagged", operation.Description);
        Assert.True(operation.Deprecated);
        // Malformed JSON falls back to a string example on the 2xx response; the 400 response gets
        // no content.
        Assert.Equal("\"{oops\"", operation.Responses["201"].Content!["application/json"].Example!.ToJsonString());
        Assert.Null(operation.Responses["400"].Content);
    }

    [Fact]
    public void Field_meta_fills_description_lines_and_typed_examples()
    {
        // Display description first, then a value-origin line; ExampleValue is typed by the
        // property's type, so amount becomes a number and paid a boolean.
        Assert.Equal("订单号\n*值出处*：下单接口返回", (string?)swagger.OrderProperty("orderNo")["description"]);
        Assert.Equal("SO-1001", (string?)swagger.OrderProperty("orderNo")["example"]);
        Assert.Equal(12.5m, (decimal?)swagger.OrderProperty("amount")["example"]);
        Assert.Equal("*备注*：已支付为 true", (string?)swagger.OrderProperty("paid")["description"]);
        Assert.True((bool?)swagger.OrderProperty("paid")["example"]);
    }

    [Theory]
    [InlineData(nameof(Probe.Limit), "42")]
    [InlineData(nameof(Probe.BadCount), "\"many\"")]
    [InlineData(nameof(Probe.BadFlag), "\"yes\"")]
    public void Field_meta_example_is_typed_only_when_it_parses(string property, string expected)
    {
        var member = typeof(Probe).GetProperty(property)!;
        var schema = new OpenApiSchema();

        // A schema context for the property alone, with no generator or repository.
        new FieldMetaSchemaFilter().Apply(schema, new SchemaFilterContext(member.PropertyType, null!, null!, member, null!));

        // 42 parses as the nullable long and is written as a number; many and yes fail int and
        // bool parsing and stay strings.
        Assert.Equal(expected, schema.Example!.ToJsonString());
    }

    /// <summary>
    /// Only the method info is real; the other arguments are null.
    /// </summary>
    private static OperationFilterContext FilterContext(string method) =>
        new(new ApiDescription(), null!, null!, null!, typeof(Probe).GetMethod(method)!);

    private class Probe
    {
        [FieldMeta(ExampleValue = "42")] public long? Limit { get; set; }
        [FieldMeta(ExampleValue = "many")] public int BadCount { get; set; }
        [FieldMeta(ExampleValue = "yes")] public bool BadFlag { get; set; }

        public void Plain() { }

        [ApiMetadata(Description = "flagged", Deprecated = true, ExampleResponse = "{oops")]
        public void Flagged() { }
    }
}
