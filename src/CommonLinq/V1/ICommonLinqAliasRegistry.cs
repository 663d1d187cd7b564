/*
 * Maps a field name or alias to a resolved name for a given entity type. It can also hand back all
 * aliases of an entity type through a Try pattern.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using BuildingBlocks.Core;

namespace BuildingBlocks.CommonLinq.V1;

public interface ICommonLinqAliasRegistry
{
    string Resolve(Type entityType, string fieldOrAlias);
    bool TryGetAliases(Type entityType, out IReadOnlyDictionary<string, string> aliases);
}
