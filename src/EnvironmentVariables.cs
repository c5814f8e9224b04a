/*
 * Exposes the four secret settings as typed properties. Each property reads its value through the
 * shared configuration helper every time it is accessed, and the string properties fall back to
 * empty when the helper returns null.
 */
using ConfigurationConstants = Sellerix.Configuration.Constants.Constants;

namespace Sellerix.AWSSecretManager;

public static class EnvironmentVariables
{
    public static string SecretsRegion => ConfigurationConstants.GetVariable<string>(Constants.SecretsRegion) ?? string.Empty;
    
    public static string SecretsName => ConfigurationConstants.GetVariable<string>(Constants.SecretsName) ?? string.Empty;

    public static bool ReloadOnChange => ConfigurationConstants.GetVariable<bool>(Constants.ReloadOnChange);
    
    public static int RefreshInterval => ConfigurationConstants.GetVariable<int>(Constants.RefreshInterval);
}
