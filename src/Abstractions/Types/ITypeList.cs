/*
 * A list of Type objects. Only its generic helpers enforce that types derive from TBaseType; the
 * inherited IList<Type> members accept any Type.
 */
using System;
using System.Collections.Generic;

namespace BuildingBlocks.Abstractions.Types;

public interface ITypeList<in TBaseType> : IList<Type>
{
    void Add<T>() where T : TBaseType;

    bool TryAdd<T>() where T : TBaseType;

    bool Contains<T>() where T : TBaseType;

    void Remove<T>() where T : TBaseType;
}
