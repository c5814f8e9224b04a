/*
 * Names of the environment variables that configure the Secrets Manager source, interval in
 * seconds.
 */
namespace Sellerix.AWSSecretManager;

public static class Constants
{
  public const string SecretsRegion = "AWS_SECRETS_REGION";
  public const string SecretsName = "AWS_SECRETS_NAME";
  
  public const string ReloadOnChange = "AWS_SECRETS_RELOAD";
  public const string RefreshInterval = "AWS_SECRETS_INTERVAL";
}
