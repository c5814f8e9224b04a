/*
 * Converts a loosely typed value, such as an environment variable's, to a requested type: null
 * gives the default value, a value that already has the type is returned as it is, and text is
 * converted with the invariant culture ("true" to true, "300" to 300).
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Sellerix.ObjectExtensions;

public static class ObjectExtensions
{
   [return: NotNullIfNotNull(nameof(defaultValue))]
   public static T? GetValue<T>(this object? value, T? defaultValue = default) =>
      value switch
      {
         null => defaultValue,
         T typed => typed,
         _ => (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
      };
}
