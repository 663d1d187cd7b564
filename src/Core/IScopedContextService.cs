/*
 * IContextService under its own interface type, adding no members.
 */
namespace BuildingBlocks.Core;

public interface IScopedContextService : IContextService;
