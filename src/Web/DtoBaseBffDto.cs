namespace BuildingBlocks.Web;

/// <summary>
/// Base of the BFF DTOs.
/// </summary>
public class DtoBaseBffDto
{
}
