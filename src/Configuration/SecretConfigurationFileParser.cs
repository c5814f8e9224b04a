/*
 * Turns the JSON text of a secret into flat configuration keys: nested names are joined with the
 * key delimiter (Db:Password) and array items take their index (Hosts:0). A name that appears twice
 * in one object, as the merge of two secrets can produce, adds both parts' keys, a repeated leaf
 * keeping the later value. Text that is not JSON throws.
 */
using System.Text.Json;

using Microsoft.Extensions.Configuration;

namespace Sellerix.Configuration;

public static class SecretConfigurationFileParser
{
   public static IDictionary<string, string?> Parse(string? json)
   {
      var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
      using var document = JsonDocument.Parse(json!);
      AddElement(data, null, document.RootElement);
      return data;
   }

   private static void AddElement(IDictionary<string, string?> data, string? path, JsonElement element)
   {
      switch (element.ValueKind)
      {
         case JsonValueKind.Object:
            foreach (var property in element.EnumerateObject())
               AddElement(data, Combine(path, property.Name), property.Value);
            break;
         case JsonValueKind.Array:
            var index = 0;
            foreach (var item in element.EnumerateArray())
               AddElement(data, Combine(path, (index++).ToString()), item);
            break;
         default:
            // Strings give their text; numbers and true/false give their JSON text.
            data[path ?? string.Empty] = element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
            break;
      }
   }

   private static string Combine(string? path, string name) =>
      path == null ? name : ConfigurationPath.Combine(path, name);
}
