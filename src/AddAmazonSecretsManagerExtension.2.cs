using Amazon.Runtime;

using Microsoft.Extensions.Configuration;

using Sellerix.Configuration;
using Sellerix.Configuration.Enums;

namespace Sellerix.AWSSecretManager;

/// <summary>
/// Extension method for adding AmazonSecretsManager as a source to IConfigurationBuilder
/// </summary>
public static class AddAmazonSecretsManagerExtension
{
  /// <summary>
  /// Adds AmazonSecretsManager as a source to IConfigurationBuilder
  /// </summary>
  /// <param name="configurationBuilder">IConfigurationBuilder to be extended</param>
  /// <param name="region">Amazon region</param>
  /// <param name="secretName">Amazon secret name</param>
  /// <param name="reloadOnChange">Should configuration reload on change by polling (default is false)</param>
  /// <param name="refreshInterval">Secret refresh interval in seconds</param>
  /// <param name="credentials">AWS credentials to be used to connect to AWS secret management (if null Amazon configuration will be evaluated)</param>
  /// <returns>Parameter IConfigurationBuilder</returns>
  public static IConfigurationBuilder AddAmazonSecretsManager(this IConfigurationBuilder configurationBuilder, string region, string secretName, bool reloadOnChange, int refreshInterval, AWSCredentials credentials = null)
  {
    // Records the provider type in shared static state before the source is built, so any reader
    // of ConfigurationVariables sees the AWS provider even if the build later fails.
    ConfigurationVariables.ConfigurationProviderTypeValue = ConfigurationProviderType.AWSSecretsManager;
    var amazonSecretsManagerConfigurationSource = new AmazonSecretsManagerConfigurationSource(region, secretName, reloadOnChange, refreshInterval, credentials);

    // Sources added later win on duplicate keys, so call order against other sources decides
    // precedence.
    configurationBuilder.Add(amazonSecretsManagerConfigurationSource);
    // Returns the same builder to allow chained calls.
    return configurationBuilder;
  }
}
