/*
 * The kinds of configuration source that can record themselves in ConfigurationVariables.
 */
namespace Sellerix.Configuration.Enums;

public enum ConfigurationProviderType
{
   AWS
}
