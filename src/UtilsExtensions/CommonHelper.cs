/*
 * Converts a value to a destination type under a culture. It tries the target type's TypeConverter
 * first, then the source type's TypeConverter, then Convert.ChangeType. Null, and values already
 * of the destination type, come back unchanged. A nullable destination converts to its underlying
 * type, so "5" to int? uses Int32's converter.
 */
using System.ComponentModel;
using System.Globalization;

namespace BuildingBlocks.UtilsExtensions;

public static class CommonHelper
{
    public static object? To(object? value, Type destinationType, CultureInfo culture)
    {
        if (value is null || destinationType.IsInstanceOfType(value)) return value;

        var targetType = Nullable.GetUnderlyingType(destinationType) ?? destinationType;
        var converter = TypeDescriptor.GetConverter(targetType);
        if (converter.CanConvertFrom(value.GetType()))
            return converter.ConvertFrom(null, culture, value);

        var sourceConverter = TypeDescriptor.GetConverter(value.GetType());
        if (sourceConverter.CanConvertTo(targetType))
            return sourceConverter.ConvertTo(null, culture, value, targetType);

        // ChangeType throws when the value is not IConvertible or has no conversion to the target.
        return Convert.ChangeType(value, targetType, culture);
    }
}
