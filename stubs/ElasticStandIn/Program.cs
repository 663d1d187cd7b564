// Stand-in for an Elasticsearch server, written for this project's tests. It listens on 127.0.0.1 at the port
// given as `--port N` (default 9200), keeps its indices in memory and answers only the requests the Elastic
// client sends for the library's jobs: document get/head/index/create/update/delete, _bulk, _search, _count,
// _delete_by_query and ES|QL _query. Every reply is computed from what it was sent and what it stores.
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using ElasticStandIn;

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "9200"}");
var app = builder.Build();
var store = new Store();
var output = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

app.Run(async ctx =>
{
    var request = ctx.Request;
    int status;
    JsonNode? reply;
    try
    {
        var body = await ReadBodyAsync(request);
        var path = request.Path.ToUriComponent().Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        lock (store) (status, reply) = Route(request.Method, path, request.Query, body);
    }
    catch (EsException e) { (status, reply) = (e.Status, e.ToReply()); }
    catch (JsonException e) { (status, reply) = (400, new EsException(400, "parse_exception", e.Message).ToReply()); }
    catch (Exception e) { (status, reply) = (500, new EsException(500, "exception", e.Message).ToReply()); }

    ctx.Response.StatusCode = status;
    // The client refuses any 2xx reply without this header.
    ctx.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
    if (reply is null || HttpMethods.IsHead(request.Method)) return;
    // The reply is typed as the request asked: a vendor-typed reply to a plain-JSON _bulk request loses its items.
    ctx.Response.ContentType = request.Headers.Accept.ToString().Contains("vnd.elasticsearch+json")
        ? "application/vnd.elasticsearch+json;compatible-with=9"
        : "application/json";
    await ctx.Response.WriteAsync(reply.ToJsonString(output));
});

app.Run();

(int, JsonNode?) Route(string method, string[] path, IQueryCollection query, string body)
{
    JsonObject? Json() => body.Trim().Length == 0 ? null
        : JsonNode.Parse(body) as JsonObject ?? throw new EsException(400, "parse_exception", "request body must be a JSON object");
    JsonObject Required() => Json() ?? throw new EsException(400, "parse_exception", "request body is required");

    return (method, path) switch
    {
        ("GET" or "HEAD", [var i, "_doc", var id]) => store.Get(i, id),
        ("PUT" or "POST", [var i, "_doc", var id]) => store.Index(i, id, Required(), query["op_type"] == "create"),
        ("PUT" or "POST", [var i, "_create", var id]) => store.Index(i, id, Required(), create: true),
        ("POST", [var i, "_update", var id]) => store.Update(i, id, Required()),
        ("DELETE", [var i, "_doc", var id]) => store.Delete(i, id),
        ("POST" or "PUT", ["_bulk"]) => (200, store.Bulk(null, body)),
        ("POST" or "PUT", [var i, "_bulk"]) => (200, store.Bulk(i, body)),
        ("GET" or "POST", [var i, "_search"]) => (200, store.Search(i, Json())),
        ("GET" or "POST", [var i, "_count"]) => (200, store.Count(i, Json())),
        ("POST", [var i, "_delete_by_query"]) => (200, store.DeleteByQuery(i, Required())),
        ("POST", ["_query"]) => (200, new Esql(store, Required()).Run()),
        _ => throw new EsException(400, "illegal_argument_exception", $"no handler found for uri [/{string.Join('/', path)}] and method [{method}]")
    };
}

static async Task<string> ReadBodyAsync(HttpRequest request)
{
    // The client gzips every request body.
    var stream = request.Headers.ContentEncoding.ToString().Contains("gzip")
        ? new GZipStream(request.Body, CompressionMode.Decompress)
        : request.Body;
    using var reader = new StreamReader(stream);
    return await reader.ReadToEndAsync();
}
