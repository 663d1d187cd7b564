using Microsoft.EntityFrameworkCore;

namespace BuildingBlocks.EFCore.PlSqlHelpers;

static partial class PlSqlHelperExtensions
{
}
