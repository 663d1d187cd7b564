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
