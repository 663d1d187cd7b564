/*
 * Builds an event topic key from the type's EventNameAttribute name, falling back to the type's
 * simple name, then runs it through ReplaceTenantPropValue with the app options.
 */
using System;
using System.Reflection;
using BuildingBlocks.Core.Event;
using BuildingBlocks.LordezoTenants;
using BuildingBlocks.Web;

namespace BuildingBlocks.EventBus.Attr;

public static class EventBusKeyExtensions
{
    public static string GetEventTopicKey(this Type type, AppOptions _appOptions, string identifier = "shared", string id = "shared", string? tenantGroup = null)
    {
        return (type.GetCustomAttribute<EventNameAttribute>()?.Name ?? type.Name).ReplaceTenantPropValue(_appOptions);
    }

    public static string GetEventTopicKey<TEvent>(this TEvent @event, AppOptions _appOptions, string identifier = "shared", string id = "shared", string? tenantGroup = null)
        where TEvent : IIntegrationEvent
    {
        // Keys on the compile-time TEvent, not the runtime type of @event.
        return typeof(TEvent).GetEventTopicKey(_appOptions, identifier, id, tenantGroup);
    }
}
