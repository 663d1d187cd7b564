/*
 * Checks that pushing a gRPC Metadata collection into Serilog's log context adds one property per
 * entry, and that disposing the returned handle removes them. An in-memory sink captures events
 * for inspection.
 */
using BuildingBlocks.Logging;
using Grpc.Core;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace BuildingBlocks.Tests.Logging;

public class LogPropsTests
{
    /// <summary>
    /// Collects every emitted event in order so the assertions can read their properties.
    /// </summary>
    private sealed class Sink : ILogEventSink
    {
        public List<LogEvent> Events { get; } = [];
        public void Emit(LogEvent logEvent) => Events.Add(logEvent);
    }

    [Fact]
    public void PushLogProperties_pops_what_it_pushed()
    {
        var sink = new Sink();
        // Enrich.FromLogContext is what copies pushed properties onto events. Without it neither
        // event would carry the keys.
        var logger = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Sink(sink).CreateLogger();

        using (new Metadata { { "a", "1" }, { "b", "2" }, { "c", "3" } }.PushLogProperties())
            logger.Information("inside");
        logger.Information("after");

        // Sorting the keys keeps the check independent of property order.
        Assert.Equal(["a", "b", "c"], sink.Events[0].Properties.Keys.Order());
        // The second event is logged after disposal, so none of the pushed properties may remain.
        Assert.Empty(sink.Events[1].Properties);
    }
}
