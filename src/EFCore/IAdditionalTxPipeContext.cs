/*
 * Declares commands, each a function returning a task, that ApplyAllAsync runs later.
 */
namespace BuildingBlocks.EFCore;

public interface IAdditionalTxPipeContext
{
    void AddCommand<T>(Func<Task<T>> command);

    Task ApplyAllAsync(CancellationToken cancellationToken);
}
