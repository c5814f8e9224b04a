/*
 * Reads an environment variable at each call and converts it to the requested type, giving the
 * type's default when it is unset.
 */
using Sellerix.ObjectExtensions;

namespace Sellerix.Configuration.Constants;

public static class Constants
{
   public static T? GetVariable<T>(string name) => Environment.GetEnvironmentVariable(name).GetValue<T>();
}
