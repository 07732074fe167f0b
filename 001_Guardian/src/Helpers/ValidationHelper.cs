/*
 * A validation rule that fails an empty login field with the message "Fill this in."
 */
using System.Globalization;
using System.Windows.Controls;

namespace Guardian.Helpers;

/// <summary>
/// Flags an empty login field.
/// </summary>
public class ValidationHelper : ValidationRule
{
    public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
    {
        // A value that is not a string casts to null and also fails.
        if (string.IsNullOrEmpty(value as string))
            return new ValidationResult(false, "Fill this in.");

        return new ValidationResult(true, null);
    }
}
