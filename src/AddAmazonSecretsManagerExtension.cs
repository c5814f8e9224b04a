/*
 * Registers a Secrets Manager configuration source on the builder. It first records the AWS
 * provider type in a shared static setting, then returns the same builder so calls can be chained.
 */
using Amazon.Runtime;

using Microsoft.Extensions.Configuration;
using Sellerix.Configuration;

namespace Sellerix.AWSSecretManager;

public static class AddAmazonSecretsManagerExtension
{
   public static IConfigurationBuilder AddAmazonSecretsManager(this IConfigurationBuilder configurationBuilder, string region,
      string secretName, bool reloadOnChange, int refreshInterval, AWSCredentials? credentials = null, Action<string>? onLog = null)
   {
      // This is a process-wide static, so the last call to this method decides the provider type.
      ConfigurationVariables.ConfigurationProviderTypeValue = Sellerix.Configuration.Enums.ConfigurationProviderType.AWS;

      var configurationSource = new AmazonSecretsManagerConfigurationSource(region, secretName, reloadOnChange, refreshInterval, credentials, onLog);
      configurationBuilder.Add(configurationSource);
      return configurationBuilder;
   }
}
