/*
 * Names of the environment variables that hold the secret's region, base name, reload flag and
 * polling interval in seconds.
 */
namespace Sellerix.AWSSecretManager;

public static class Constants
{
   public const string SecretsRegion = "AWS_SECRETS_REGION";

   public const string SecretsName = "AWS_SECRETS_NAME";

   public const string ReloadOnChange = "AWS_SECRETS_RELOAD";
   
   public const string RefreshInterval = "AWS_SECRETS_INTERVAL";
}
