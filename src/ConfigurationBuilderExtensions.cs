/*
 * Registers the secrets source only when the environment names a secret. It reads the region,
 * reload flag and interval from environment variables, logs them to the console, and passes a
 * console logging callback to the provider.
 */
using Amazon;

using Microsoft.Extensions.Configuration;

using Sellerix.ObjectExtensions;

using static Sellerix.AWSSecretManager.Constants;

namespace Sellerix.AWSSecretManager;

public static class ConfigurationBuilderExtensions
{
   public static void AddSecrets(this IConfigurationBuilder configuration)
   {
      var environment = Environment.GetEnvironmentVariables();

      var secretName = environment[SecretsName].GetValue<string>();
      // Without a secret name the builder is left unchanged and no AWS settings are touched.
      if (string.IsNullOrWhiteSpace(secretName))
         return;

      // Sends the AWS SDK's own diagnostic logging to the console for the whole process.
      AWSConfigs.LoggingConfig.LogTo = LoggingOptions.Console;

      var region = environment[SecretsRegion].GetValue(string.Empty);
      var reload = environment[ReloadOnChange].GetValue<bool>();
      // The interval is passed on as seconds between polls.
      var interval = environment[RefreshInterval].GetValue<int>();

      Console.WriteLine($"AWS SECRET parameters - NAME: {secretName}, {SecretsRegion}: {region}, {ReloadOnChange}: {reload}, {RefreshInterval}: {interval}");

      // Create a logging action.
      Action<string> log = message => Console.WriteLine($"[AWS Secrets] {message}");

      configuration.AddAmazonSecretsManager(region, secretName, reload, interval, onLog: log);

      Console.WriteLine($"AWS SECRET registered: {secretName}");
   }
}
