/*
 * A service provider that is also disposable, with no members of its own.
 */
namespace BuildingBlocks.Web;

public interface ISharedServiceProvider : IServiceProvider, IDisposable
{
}
