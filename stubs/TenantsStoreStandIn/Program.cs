// Stand-in for the remote tenants-store gRPC service: serves the tenants of a JSON file over
// HTTP/2 cleartext on 127.0.0.1.
// Usage: dotnet run --project stubs/TenantsStoreStandIn -- <port> [tenants.json]
using Microsoft.AspNetCore.Server.Kestrel.Core;
using TenantsStoreStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 5101;
var file = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "tenants.json");

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port, l => l.Protocols = HttpProtocols.Http2));
builder.Services.AddGrpc();
builder.Services.AddSingleton(TenantsFile.Load(file));

var app = builder.Build();
app.MapGrpcService<TenantsStoreService>();
app.Run();
