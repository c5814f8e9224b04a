/*
 * A configuration source that holds the registration arguments and creates a new provider from
 * them.
 */
using Amazon.Runtime;

using Microsoft.Extensions.Configuration;

namespace Sellerix.AWSSecretManager;

public class AmazonSecretsManagerConfigurationSource(
   string region, string secretName, bool reloadOnChange, int refreshInterval,
   AWSCredentials? credentials, Action<string>? onLog) : IConfigurationSource

{
   /// <summary>
   /// Each Build call creates a separate provider with its own client and polling loop.
   /// </summary>
   public IConfigurationProvider Build(
      IConfigurationBuilder builder) =>
      new AmazonSecretsManagerConfigurationProvider(region, secretName, reloadOnChange,
         refreshInterval,
         credentials, onLog);
}
