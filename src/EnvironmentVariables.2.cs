/*
 * Exposes the same four environment variables as typed properties through the shared configuration
 * lookup, and each access repeats that lookup. A null string becomes empty.
 */
namespace Sellerix.AWSSecretManager;

public static class EnvironmentVariables
{
  public static string SecretsRegion => Configuration.Constants.Constants.GetVariable<string?>(Constants.SecretsRegion) ?? string.Empty;

  public static string SecretsName => Configuration.Constants.Constants.GetVariable<string?>(Constants.SecretsName) ?? string.Empty;
  
  public static bool ReloadOnChange => Configuration.Constants.Constants.GetVariable<bool>(Constants.ReloadOnChange);
  
  public static int RefreshInterval => Configuration.Constants.Constants.GetVariable<int>(Constants.RefreshInterval);
}
