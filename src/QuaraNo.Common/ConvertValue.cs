using System.Globalization;

namespace QuaraNo.Common;

/// <summary>
/// Converts values with the invariant culture; a value that can't be converted gives the type's
/// default (null for a nullable type) instead of an exception.
/// </summary>
public static class ConvertValue
{
    public static T To<T>(object? value)
    {
        return (T)ConvertTo(typeof(T), value)!;
    }

    public static object? ConvertTo(Type type, object? value)
    {
        var targetType = Nullable.GetUnderlyingType(type) ?? type;
        var fallback = type.IsValueType && targetType == type ? Activator.CreateInstance(type) : null;

        if (value == null || value == DBNull.Value)
            return fallback;

        try
        {
            if (targetType.IsInstanceOfType(value))
                return value;

            if (targetType.IsEnum)
            {
                // Names such as "en" and numbers both give the enum value.
                if (value is string name)
                    return Enum.TryParse(targetType, name, true, out var parsed) ? parsed : fallback;
                return Enum.ToObject(targetType, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }

            // Booleans are stored as 1 and 0.
            if (targetType == typeof(bool) && value is string text)
                return text == "1" || string.Equals(text, bool.TrueString, StringComparison.OrdinalIgnoreCase);

            return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            return fallback;
        }
    }
}

public static class TypeExtension
{
    public static bool IsEnum(Type type)
    {
        return type.IsEnum;
    }
}
