using BuildingBlocks.Web;
using MongoDB.Driver;
using System.Linq.Expressions;

namespace BuildingBlocks.NoSql.Services;


/// <summary>
/// Fixes the id type to string; both constructors pass their arguments to the generic base
/// unchanged.
/// </summary>
public class ObroLixNoSqlService<TEntity>
    : ObroLixNoSqlService<TEntity, string>
    where TEntity : IHasIdProp<string>
{
    public ObroLixNoSqlService(IMongoClient mc, ObroLixNoSqlSettings noSqlSettings) : base(mc, noSqlSettings)
    {
    }
    public ObroLixNoSqlService(IMongoClient mc, ObroLixNoSqlSettings noSqlSettings, string colName) : base(mc, noSqlSettings, colName)
    {
    }
}

/// <summary>
/// One entity type's collection in the settings' database, named by _colName (the entity type name
/// unless given). Subclasses may change _colName in their constructors, so the collection is taken
/// on first use.
/// </summary>
public class ObroLixNoSqlService<TEntity, TKey>
    where TEntity : IHasIdProp<TKey>
{
    protected readonly IMongoClient _mongoClient;
    protected readonly ObroLixNoSqlSettings _noSqlSettings;
    protected string _colName;
    private IMongoCollection<TEntity>? _col;

    public ObroLixNoSqlService(IMongoClient mc, ObroLixNoSqlSettings noSqlSettings) : this(mc, noSqlSettings, typeof(TEntity).Name)
    {
    }
    public ObroLixNoSqlService(IMongoClient mc, ObroLixNoSqlSettings noSqlSettings, string colName)
    {
        _mongoClient = mc;
        _noSqlSettings = noSqlSettings;
        _colName = colName;
    }

    protected IMongoCollection<TEntity> _collection =>
        _col ??= _mongoClient.GetDatabase(_noSqlSettings.DatabaseName).GetCollection<TEntity>(_colName);
}
