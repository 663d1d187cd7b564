/*
 * Contract for validators that export their parameters as a string-keyed dictionary of objects.
 */
namespace BuildingBlocks.Validators;

public interface IPropertyValidatorExportParameters
{
    public IDictionary<string,object> ExportValidatorParameters();
}
