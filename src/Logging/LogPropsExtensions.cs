/*
 * Pushes header values onto the Serilog log context as properties and returns one handle that
 * removes them all. gRPC metadata is first reduced to a case-insensitive dictionary of its text
 * entries, then handled like plain headers.
 */
using System;
using System.Collections.Generic;
using Grpc.Core;
using Serilog.Context;

namespace BuildingBlocks.Logging;

public static class LogPropsExtensions
{
    public static IDisposable PushLogProperties(this IDictionary<string, string> headers)
    {
        // Push to Serilog LogContext
        var disposables = new List<IDisposable>();
        try
        {
            foreach (var kv in headers)
            {
                // Null or empty values are skipped, so no property is pushed for them.
                if (!string.IsNullOrEmpty(kv.Value))
                    disposables.Add(LogContext.PushProperty(kv.Key, kv.Value));
            }
            return new CompositeDisposable(disposables);
        }
        catch
        {
            // If a push throws, the properties already pushed are popped before rethrowing, so the
            // context isn't left half changed.
            new CompositeDisposable(disposables).Dispose();
            throw;
        }
    }

    public static IDisposable PushLogProperties(this Metadata metadata)
    {
        // Keys that differ only by case collapse into one, and the later entry's value wins.
        var headersDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in metadata)
            if (!entry.IsBinary)
                headersDict[entry.Key] = entry.Value;
        return headersDict.PushLogProperties();
    }

    private sealed class CompositeDisposable : IDisposable
    {
        private readonly IReadOnlyCollection<IDisposable> _disposables;
        public CompositeDisposable(IReadOnlyCollection<IDisposable> disposables) => _disposables = disposables;
        /// <summary>
        /// Disposes in reverse order: pushes nest, and each one restores the context to its state
        /// before its own push.
        /// </summary>
        public void Dispose() { foreach (var d in _disposables.Reverse()) d.Dispose(); }
    }
}
