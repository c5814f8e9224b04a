using Amazon.Runtime;

using Microsoft.Extensions.Configuration;

namespace Sellerix.AWSSecretManager;

/// <summary>
/// Configuration source that reads configuration from AmazonSecretsManager
/// </summary>
public class AmazonSecretsManagerConfigurationSource : IConfigurationSource
{
  private readonly string _region;
  private readonly string _secretName;
  private readonly bool _reloadOnChange;
  private readonly int _refreshInterval;
  private readonly AWSCredentials _credentials;

  /// <summary>
  /// Instantiates a new <see cref="AmazonSecretsManagerConfigurationSource"/>  instance.
  /// </summary>
  /// <param name="region">Amazon region</param>
  /// <param name="secretName">Amazon secret name</param>
  /// <param name="reloadOnChange">Should configuration reload on change by polling</param>
  /// <param name="refreshInterval">Secret refresh interval in seconds</param>
  /// <param name="credentials">AWS credentials to be used to connect to AWS secret management (if null Amazon configuration will be evaluated)</param>
  public AmazonSecretsManagerConfigurationSource(string region, string secretName, bool reloadOnChange, int refreshInterval, AWSCredentials credentials)
  {
    _region = region;
    _secretName = secretName;
    _reloadOnChange = reloadOnChange;
    _refreshInterval = refreshInterval;
    _credentials = credentials;
  }

  /// <summary>
  /// Builds the <see cref="IConfigurationProvider"/> for this source.
  /// </summary>
  /// <param name="builder">The <see cref="IConfigurationBuilder"/>.</param>
  /// <returns>An <see cref="AmazonSecretsManagerConfigurationProvider"/></returns>
  public IConfigurationProvider Build(IConfigurationBuilder builder)
  {
    // Each Build creates a new provider and AWS client; the source only carries settings.
    return new AmazonSecretsManagerConfigurationProvider(_region, _secretName, _reloadOnChange, _refreshInterval, _credentials);
  }
}
