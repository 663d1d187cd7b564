// Stand-in for a MongoDB server, written for this project's tests: start-up and the TTL monitor.
// Usage: MongoStandIn --port 27017 [--ttl-monitor-seconds 60]
using MongoStandIn;

var port = 27017;
var ttlSeconds = 60;
for (var i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--ttl-monitor-seconds") ttlSeconds = int.Parse(args[++i]);
}

var store = new Store();
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(TimeSpan.FromSeconds(ttlSeconds));
        store.RemoveExpired(DateTime.UtcNow);
    }
});
await new WireServer(port, new CommandHandler(store)).RunAsync();
