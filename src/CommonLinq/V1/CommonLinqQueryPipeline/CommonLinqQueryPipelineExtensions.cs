/*
 * Offers a shortcut for building a pipeline expression whose output is a known CLR type: it fills
 * a build options record with StronglyTyped mode and typeof(TOut), leaving DisableCache false,
 * then forwards to the pipeline's own BuildExpressionAsync.
 */
namespace BuildingBlocks.CommonLinq.V1.CommonLinqQueryPipeline;

public static class CommonLinqQueryPipelineExtensions
{
    public static Task<CommonLinqQueryPipelineBuildResult> BuildExpressionAsync<TOut>(
        this ICommonLinqQueryPipeline pipeline,
        CommonLinqQueryPipelineDefinition definition,
        ICommonLinqQueryPipelineBuildContext context,
        CancellationToken cancellationToken = default) =>
        pipeline.BuildExpressionAsync(
            definition,
            context,
            new CommonLinqQueryPipelineBuildOptions
            {
                OutputMode = CommonLinqQueryPipelineOutputMode.StronglyTyped,
                OutputType = typeof(TOut)
            },
            cancellationToken);
}
