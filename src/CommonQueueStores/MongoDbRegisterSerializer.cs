using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace BuildingBlocks.CommonQueueStores;

/// <summary>
/// Registers the driver's global serializers for object and Guid, before any serialization; a
/// second call leaves the first registration in place.
/// </summary>
public static class MongoDbRegisterSerializer
{
    public static void MongoDbRegisterSerializers()
    {
        //https://github.com/dotnet/runtime/issues/777#issuecomment-498768520
        //https://stackoverflow.com/questions/64911183/o-comportamento-esperado-dessa-propriedade-ignoreunknownobjecttypes-do-mongodb
        //https://stackoverflow.com/questions/63209030/asp-net-core-mongodb-driver-invalidoperationexception-when-using-object-as-any
        //https://github.com/mongodb/mongo-csharp-driver/blob/master/src/MongoDB.Bson/Serialization/RegisteredSerializerProvider.cs
        //https://github.com/mongodb/mongo-csharp-driver/blob/master/src/MongoDB.Bson/Serialization/Serializers/ObjectSerializer.cs
        BsonSerializer.TryRegisterSerializer(new ObjectSerializer(type =>
            ObjectSerializer.AllAllowedTypes(type) ||
            type.FullName is not null && type.FullName.StartsWith("Dapper")
        ));
        // Guids are stored as text, so existing documents and queries must use the string form.
        BsonSerializer.TryRegisterSerializer(new GuidSerializer(MongoDB.Bson.BsonType.String));
    }
}
