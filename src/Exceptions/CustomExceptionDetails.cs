/*
 * Read-only error payload that is copied into protobuf map fields, either keeping each field's
 * message array or joining it into one string.
 */
using Google.Protobuf.Collections;

namespace BuildingBlocks.Exceptions;

public class CustomExceptionDetails(int statusCode, string title, IReadOnlyDictionary<string, string[]> errors)
{
    public int StatusCode { get; } = statusCode;

    public string Title { get; } = title;

    public IReadOnlyDictionary<string, string[]> Errors { get; } = errors;

    public void AddErrorsToMapField(MapField<string, string[]>? target)
    {
        if (target is null) return;
        // Keys already in the target are overwritten, not merged.
        foreach (var (key, messages) in Errors)
            target[key] = messages;
    }

    public void AddErrorsToMapField(MapField<string, string> target)
    {
        // For example, messages "a" and "b" become the single value "a, b".
        foreach (var (key, messages) in Errors)
            target[key] = string.Join(", ", messages);
    }
}
