using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using BuildingBlocks.ServiceContracts.CommonQueueStores.Payload;

namespace BuildingBlocks.CommonQueueStores.Payload;

/// <summary>
/// یک پوشت (Envelope) تایپ-سیف برای ذخیره سازی پاسلود در پایگاه داده صف اشتراکی (CommonQueue).
/// به جای آبجکت `object` شل، پاسلود به همراه نام تایپ آن ذخیره می‌شود.
/// </summary>
public sealed class CommonQueuePayloadEnvelope
{
    /// <summary>
    /// نام تایپ پاسلود (نام صفت پاسلود یا نام کامل اسمبلی تایپ)
    /// برای نگاشت مجدد در زمان بازیابی.
    /// </summary>
    [BsonElement("type")]
    public required string TypeName { get; set; }

    /// <summary>
    /// داده سریال ساختاریافته پاسلود در قالب BSON.
    /// </summary>
    [BsonElement("data")]
    public required BsonDocument Data { get; set; }

    /// <summary>
    /// شماره نسخه سازگاری پاسلود (Schema Version) برای پشتیبانی از مهاجرت‌های کدی.
    /// </summary>
    [BsonElement("version")]
    public int SchemaVersion { get; set; } = 1;

    /// <summary>
    /// ذخیره‌گاه فراداده‌های فنی پاسلود.
    /// </summary>
    [BsonElement("meta")]
    public Dictionary<string, string> Metadata { get; set; } = new();

    /// <summary>
    /// ایجاد یک پوشت/بسته پیام جدید با تبدیل پاسلود به داکیومنت BSON.
    /// </summary>
    public static CommonQueuePayloadEnvelope Create<T>(T payload, int schemaVersion = 1, Dictionary<string, string>? metadata = null) where T : class
    {
        ArgumentNullException.ThrowIfNull(payload);

        return new CommonQueuePayloadEnvelope
        {
            TypeName = typeof(T).GetCustomAttribute<CommonQueueItemPayloadAttribute>()?.PayloadTypeName
                       ?? typeof(T).AssemblyQualifiedName
                       ?? throw new InvalidOperationException($"Type {typeof(T).Name} has no assembly-qualified name."),
            SchemaVersion = schemaVersion,
            Data = payload.ToBsonDocument(),
            Metadata = metadata ?? new()
        };
    }

    /// <summary>
    /// دی‌سریال‌سازی پاسلود به تایپ عمومی مشخص‌شده.
    /// </summary>
    public T Deserialize<T>() where T : class =>
        (T)Deserialize(typeof(T));

    /// <summary>
    /// دی‌سریال‌سازی پاسلود به تایپ مقصد مشخص‌شده.
    /// </summary>
    public object Deserialize(Type targetType) =>
        BsonSerializer.Deserialize(Data, targetType);
}

/// <summary>
/// رجیستری تایپ‌های ثبت شده پاسلودهای صف برای بازیابی تایپ بر اساس نام ذخیره‌شده.
/// </summary>
public sealed class CommonQueuePayloadTypeRegistry
{
    internal static CommonQueuePayloadTypeRegistry Instance = new();

    /// <summary>
    /// The map is static, so every registry instance shares the same registrations.
    /// </summary>
    internal static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Type> _typeMap = new(StringComparer.Ordinal);

    /// <summary>
    /// ثبت صریح تایپ پاسلود با نام مستعار اختیاری.
    /// در صورت نبود نام مستعار از نام کامل تایپ استفاده می‌شود.
    /// </summary>
    public void Register<T>(string? @alias = null) where T : class
    {
        var type = typeof(T);
        Register(type, @alias);
    }

    /// <summary>
    /// ثبت خودکار تایپ‌های دارای صفت پاسلود در لیست اسمبلی‌های داده‌شده.
    /// </summary>
    public void RegisterPayloadTypesUsingAttribute(params System.Reflection.Assembly[] assemblies)
    {
        // Only concrete, non-generic classes carrying the attribute are registered, under the
        // attribute's name. GetTypes throws if any type in an assembly fails to load.
        assemblies.SelectMany(f => f.GetTypes().Where(a => a.GetCustomAttribute<CommonQueueItemPayloadAttribute>() != null && a.IsClass && !a.IsAbstract && !a.IsGenericType)).ToList().ForEach(type => Register(type, type.GetCustomAttribute<CommonQueueItemPayloadAttribute>()!.PayloadTypeName));
    }

    /// <summary>
    /// ثبت صریح تایپ پاسلود با نام مستعار اختیاری.
    /// </summary>
    public void Register(Type type, string? @alias = null)
    {
        if(!type.IsClass)
            throw new InvalidOperationException("Type '" + type.Name + "' is not class type.");

        var key = @alias ?? type.AssemblyQualifiedName ?? type.FullName ?? type.Name;
        // TryAdd keeps the first type registered under a key. Registering a second type with the
        // same alias is silently ignored.
        _typeMap.TryAdd(key, type);

        // ثبت جایگزین بدون نام اسمبلی برای بازیابی داده‌های بدون نام کامل
        _typeMap.TryAdd(type.FullName ?? type.Name, type);
        // Short names are shared across namespaces, so two classes with the same Name resolve to
        // whichever was registered first.
        _typeMap.TryAdd(type.Name, type);
    }

    /// <summary>
    /// جستجوی تایپ ثبت شده پاسلود بر پایه نام ذخیره‌شده در دیتابیس.
    /// </summary>
    public Type? Resolve(string typeName)
    {
        if (_typeMap.TryGetValue(typeName, out var type))
        {
            return type;
        }

        // Unregistered names fall back to runtime type lookup, which returns null for names it
        // cannot find.
        return System.Type.GetType(typeName);
    }

    /// <summary>
    /// دی-سریال‌سازی داده BSON به تایپ ثبت شده با نام داده‌شده.
    /// </summary>
    public object Deserialize(string typeName, BsonDocument data)
    {
        var resolvType = Resolve(typeName) ?? throw new InvalidOperationException($"Type '{typeName}' is not registered in the payload type registry.");
        return BsonSerializer.Deserialize(data, resolvType);
    }
}
