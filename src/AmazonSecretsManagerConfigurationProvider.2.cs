using System.Text;

using Amazon;
using Amazon.Runtime;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;

using Microsoft.Extensions.Configuration;

using Sellerix.Configuration;

namespace Sellerix.AWSSecretManager;

/// <summary>
/// Reads three secrets named from one base name, merges them into a single JSON document and
/// exposes it as flat configuration keys, optionally polling for new versions.
/// </summary>
public class AmazonSecretsManagerConfigurationProvider : ConfigurationProvider, IDisposable
{
  private readonly string _region;
  private readonly string _secretName;
  private readonly bool _reloadOnChange;
  private readonly int _refreshInterval;
  /// <summary>
  /// Secret ids are the base name plus an underscore and these suffixes, e.g. "app" gives
  /// "app_insen", "app_sen" and "app_sen_keys".
  /// </summary>
  private const string SensitiveSecretSuffix = "sen";
  private const string InsensitiveSecretSuffix = "insen";
  
  private const string SensitiveKeysSecretSuffix = "sen_keys";
  private AWSCredentials _credentials;
  /// <summary>
  /// Holds the joined version ids of the last applied load; reload compares against it to skip
  /// unchanged data.
  /// </summary>
  private StringBuilder? _lastSecretVersion;
  private Task? _pollingTask;
  private CancellationTokenSource? _cancellationToken;

  /// <summary>
  /// Gets an <see cref="IAmazonSecretsManager"/> instance retrieved from AWS.
  /// </summary>
  public IAmazonSecretsManager Client { get; }

  /// <summary>
  /// Instantiates a new <see cref="AmazonSecretsManagerConfigurationProvider"/>  instance.
  /// </summary>
  /// <param name="region">Amazon region</param>
  /// <param name="secretName">Amazon secret name</param>
  /// <param name="reloadOnChange">Should configuration reload on change by polling</param>
  /// <param name="refreshInterval">Secret refresh interval in seconds</param>
  /// <param name="credentials">AWS credentials to be used to connect to AWS secret management (if null Amazon configuration will be evaluated)</param>
  public AmazonSecretsManagerConfigurationProvider(
    string region,
    string secretName,
    bool reloadOnChange,
    int refreshInterval,
    AWSCredentials credentials = null)
  {
    _region = region;
    _secretName = secretName;
    _reloadOnChange = reloadOnChange;
    _refreshInterval = refreshInterval;
    _credentials = credentials;
    var region1 = RegionEndpoint.GetBySystemName(_region);
    // Without explicit credentials the client resolves credentials from the default AWS chain.
    Client = _credentials != null ? new AmazonSecretsManagerClient(_credentials, region1) : new AmazonSecretsManagerClient(region1);
  }

  /// <summary>
  /// <para>
  /// When overridden in a derived class, loads configuration values from their backing store and
  /// makes them available in the <see cref="IConfiguration"/> object.
  /// </para>
  /// <para>
  /// This method is called by the <see cref="ConfigurationBuilder"/> when the
  /// <see cref="ConfigurationBuilder.Build()"/> method is called to create the
  /// <see cref="IConfigurationRoot"/> instance.
  /// </para>
  /// </summary>
  public override void Load()
  {
    // Load task synchronously, as there's no Task based load method
    LoadAsync().ConfigureAwait(false).GetAwaiter().GetResult();
  }

  private async Task LoadAsync()
  {
    var secrets = await GetSecretsAsync(default);
    // No reload event on first load, because the builder reads Data right after Load returns.
    SetData(secrets.SecretString, false);
    _lastSecretVersion = new StringBuilder(secrets.Version);
    if (_reloadOnChange)
    {
      // A repeated Load, as IConfigurationRoot.Reload makes, stops the loop of the one before.
      _cancellationToken?.Cancel();
      _cancellationToken = new CancellationTokenSource();
      // The task is kept so Dispose can wait for it; it starts only after the first load
      // succeeded.
      _pollingTask = PollForChangesAsync(_refreshInterval, _cancellationToken.Token);
    }
  }

  private async Task PollForChangesAsync(int interval, CancellationToken cancellationToken)
  {
    // Delay throws TaskCanceledException on cancellation, which ends the loop and is what Dispose
    // expects.
    while (!cancellationToken.IsCancellationRequested)
    {
      // Delay without returning
      await Task.Delay(TimeSpan.FromSeconds(interval), cancellationToken)
        .ConfigureAwait(false);

      // Skip polls in case of failure
      try
      {
        // Any failure, including invalid JSON, keeps the previous Data and retries on the next
        // interval.
        await ReloadAsync(cancellationToken).ConfigureAwait(false);
      }
      catch (Exception)
      {
        // Ignored
      }
    }
  }

  private async Task ReloadAsync(CancellationToken cancellationToken)
  {
    var result = await GetSecretsAsync(cancellationToken);
    var version = result.Version;
    // Version is the concatenation of every fetched secret's version id, so a change in any of the
    // three triggers a reload.
    if (!string.Equals(_lastSecretVersion?.ToString(), @version))
    {
      _lastSecretVersion?.Clear();
      _lastSecretVersion?.Append(@version);
      SetData(result.SecretString, true);
    }
  }

  private async Task<(string SecretString, string Version)> GetSecretsAsync(CancellationToken cancellationToken)
  {
    var insensitiveSecret = $"{_secretName}_{InsensitiveSecretSuffix}";
    var sensitiveSecret = $"{_secretName}_{SensitiveSecretSuffix}";
    var sensitiveKeysSecret = $"{_secretName}_{SensitiveKeysSecretSuffix}";
    
    var request = new BatchGetSecretValueRequest
    {
      SecretIdList = [insensitiveSecret, sensitiveSecret, sensitiveKeysSecret]
    };

    // Missing secrets do not appear in the result, so later code checks each name with
    // ContainsKey.
    var secrets = (await Client.BatchGetSecretValueAsync(request, cancellationToken)).SecretValues.AsParallel()
      .ToDictionary(secret => secret.Name,
        secret =>
        (string.IsNullOrWhiteSpace(secret.SecretString)
          ? Encoding.UTF8.GetString(Convert.FromBase64String(new StreamReader(secret.SecretBinary).ReadToEnd()))
          : secret.SecretString, secret.VersionId));

    return PrepareSecretData(sensitiveSecret, sensitiveKeysSecret, insensitiveSecret, secrets);
  }

  private (string SecretString, string Version) PrepareSecretData(string sensitiveSecret,
    string sensitiveKeysSecret,
    string insensitiveSecret, Dictionary<string, (string SecretString, string Version)> secrets)
  {
    var sb = new StringBuilder();
    // The sensitive part is used only when both it and its key map exist; each key found in its
    // text is replaced by the mapped value.
    if (secrets.ContainsKey(sensitiveKeysSecret) && secrets.ContainsKey(sensitiveSecret))
    {
      sb.Append(secrets[sensitiveSecret].SecretString);
      var sensitive = SecretConfigurationFileParser.Parse(secrets[sensitiveKeysSecret].SecretString);

      foreach (var key in sensitive.Keys)
      {
        sb.Replace(key, sensitive[key]);
      }
    }

    if (secrets.ContainsKey(insensitiveSecret))
    {
      // With no sensitive part the plain part is used as is.
      if (sb.Length == 0)
      {
        sb.Append(secrets[insensitiveSecret].SecretString);
      }
      else
      {
        // Joins two JSON objects by cutting the closing brace of the first and the opening brace
        // of the second, e.g. {"a":1} and {"b":2} become {"a":1,\n"b":2}.
        sb = new StringBuilder(sb.ToString().TrimEnd()[..^1]);
        sb.Append($",\n{secrets[insensitiveSecret].SecretString.TrimStart().TrimStart('{')}");
      }
    }

    var secretString = sb.ToString();
    // Parsed only to throw on malformed merged JSON before Data is replaced.
    _ = System.Text.Json.JsonDocument.Parse(secretString);

    var sbVersion = new StringBuilder();
    // Version order follows the names of the fetched secrets, so the same versions give the same
    // string.
    foreach (var secret in secrets.OrderBy(secret => secret.Key))
    {
      sbVersion.Append(secret.Value.Version);
    }

    return (secretString, sbVersion.ToString());
  }

  public void Dispose()
  {
    // Cancelling stops the Delay so the polling task ends and can be awaited below.
    _cancellationToken?.Cancel();
    _cancellationToken?.Dispose();
    _cancellationToken = null;

    try
    {
      _pollingTask?.GetAwaiter().GetResult();
    }
    catch (TaskCanceledException)
    {
      // Ignored
    }

    _pollingTask = null;
    Client.Dispose();
  }

  private void SetData(string secrets, bool triggerReload)
  {
    // Replaces the whole key set rather than merging, so keys removed from the secret disappear.
    Data = SecretConfigurationFileParser.Parse(secrets);

    if (triggerReload)
    {
      OnReload();
    }
  }
}
