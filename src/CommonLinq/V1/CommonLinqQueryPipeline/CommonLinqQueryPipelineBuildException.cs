/*
 * Exception thrown when a query pipeline fails to build; it keeps every reported issue, while its
 * message lists only those of Error severity.
 */
using BuildingBlocks.Exceptions;

namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public class CommonLinqQueryPipelineBuildException : AppException {
    public CommonLinqQueryPipelineBuildException(IReadOnlyList<CommonLinqQueryPipelineIssue> issues)
        : base(BuildMessage(issues), default(int?)) {
        Issues = issues;
    }

    public IReadOnlyList<CommonLinqQueryPipelineIssue> Issues { get; }

    /// <summary>
    /// Each error reads "[code] message" and errors are joined by "; "; with no errors the message
    /// ends after the prefix.
    /// </summary>
    private static string BuildMessage(IReadOnlyList<CommonLinqQueryPipelineIssue> issues) =>
        "Query pipeline is invalid: " + string.Join("; ", issues
            .Where(i => i.Severity == CommonLinqQueryPipelineIssueSeverity.Error)
            .Select(i => $"[{i.Code}] {i.Message}"));
}
