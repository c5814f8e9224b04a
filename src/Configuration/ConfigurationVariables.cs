/*
 * Process-wide settings shared by the configuration sources; each source records its type here
 * when it is added.
 */
using Sellerix.Configuration.Enums;

namespace Sellerix.Configuration;

public static class ConfigurationVariables
{
   public static ConfigurationProviderType? ConfigurationProviderTypeValue { get; set; }
}
