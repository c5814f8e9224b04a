/*
 * Reads the secret name, region, reload flag and polling interval from environment variables and,
 * when a name is set, adds the Secrets Manager configuration source to the builder. AWS SDK
 * logging is sent to the console, and the chosen parameters are printed before registration.
 */
using Amazon;
using Amazon.Runtime;

using Microsoft.Extensions.Configuration;

using Sellerix.ObjectExtensions;

namespace Sellerix.AWSSecretManager;

public static class ConfigurationBuilderExtensions
{
  /// <summary>
  /// Description - https://docs.microsoft.com/en-us/aspnet/core/security/key-vault-configuration
  /// </summary>
  /// <param name="configuration"></param>
  public static void AddSecrets(this IConfigurationBuilder configuration)
  {
    var envVariables = Environment.GetEnvironmentVariables();
    var vaultName = envVariables[Constants.SecretsName].GetValue<string>();

    // An empty or whitespace name leaves the builder and AWS logging untouched.
    if (string.IsNullOrWhiteSpace(vaultName))
    {
      return;
    }

    AWSConfigs.LoggingConfig.LogTo = LoggingOptions.Console;
    var regionString = envVariables[Constants.SecretsRegion].GetValue<string>(string.Empty);
    var reload = envVariables[Constants.ReloadOnChange].GetValue<bool>();
    var interval = envVariables[Constants.RefreshInterval].GetValue<int>();
    
    Console.WriteLine($"AWS SECRET parameters - NAME: {vaultName}, AWS_SECRETS_REGION: {regionString}, AWS_SECRETS_RELOAD: {reload}, AWS_SECRETS_INTERVAL: {interval}");
    
    // No credentials are passed, so the provider builds its client from the region alone.
    configuration.AddAmazonSecretsManager(regionString, vaultName, reload, interval);

    Console.WriteLine($"AWS SECRET registered: {vaultName}");
  }
}
