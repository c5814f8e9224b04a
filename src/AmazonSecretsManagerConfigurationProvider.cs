/*
 * Loads application settings from three Secrets Manager entries that share one base name, and
 * keeps them current. Load fetches the entries in one batch call, and GetSecretsAsync decodes each
 * value. PrepareSecretData builds one JSON text and a composite version string, and SetData parses
 * that text into Data. When reloading is on, Load also starts a background loop that refetches on
 * an interval; it replaces Data and raises a reload only when the composite version differs from
 * the stored one. Dispose stops that loop, waits for it to end and releases the client.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

using Amazon;
using Amazon.Runtime;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;

using Microsoft.Extensions.Configuration;

using Sellerix.Configuration;

namespace Sellerix.AWSSecretManager;

public class AmazonSecretsManagerConfigurationProvider : ConfigurationProvider, IDisposable
{
   private readonly string _secretName;
   private readonly bool _reloadOnChange;
   private readonly int _refreshInterval;
   private readonly Action<string>? _onLog;

   /// <summary>
   /// Each entry is named as the base name, an underscore and one of these suffixes.
   /// </summary>
   private const string SensitiveSecretSuffix = "sen";
   private const string InsensitiveSecretSuffix = "insen";
   private const string SensitiveKeysSecretSuffix = "sen_keys";

   /// <summary>
   /// Concatenated version ids of the entries last applied; ReloadAsync compares against it to
   /// decide whether anything changed.
   /// </summary>
   private string? _lastSecretVersion;

   private Task? _pollingTask;
   private CancellationTokenSource? _cancellationToken;

   private readonly IAmazonSecretsManager _client;

   public AmazonSecretsManagerConfigurationProvider(string region, string secretName, bool reloadOnChange,
      int refreshInterval, AWSCredentials? credentials = null, Action<string>? onLog = null)
   {
      _secretName = secretName;
      _reloadOnChange = reloadOnChange;
      _refreshInterval = refreshInterval;
      _onLog = onLog;

      var regionEndpoint = RegionEndpoint.GetBySystemName(region);

      // Without explicit credentials the client falls back to the SDK's default credential chain.
      _client = credentials != null
         ? new AmazonSecretsManagerClient(credentials, regionEndpoint)
         : new AmazonSecretsManagerClient(regionEndpoint);
   }

   public override void Load()
   {
      _onLog?.Invoke($"Loading secrets for '{_secretName}'");
      // Blocks until the first fetch completes, so a missing, unreadable or invalid secret fails
      // the configuration build here.
      LoadAsync().ConfigureAwait(false).GetAwaiter().GetResult();
   }

   private async Task LoadAsync()
   {
      var (secrets, version) = await GetSecretsAsync(default);
      SetData(secrets);
      _lastSecretVersion = version;
      _onLog?.Invoke($"Loaded secrets for '{_secretName}', last loaded version: {_lastSecretVersion}");

      if (_reloadOnChange)
      {
         _onLog?.Invoke($"Starting polling for changes every {_refreshInterval} seconds");
         // A repeated Load, as IConfigurationRoot.Reload makes, stops the loop of the one before.
         _cancellationToken?.Cancel();
         _cancellationToken = new CancellationTokenSource();
         _pollingTask = PollForChangesAsync(_refreshInterval, _cancellationToken.Token);
      }
   }

   private async Task PollForChangesAsync(int interval, CancellationToken cancellationToken)
   {
      while (!cancellationToken.IsCancellationRequested)
      {
         // The delay sits outside the try, so a cancellation during the wait ends the loop with
         // TaskCanceledException, which Dispose expects; a failed fetch is only logged, and Data
         // keeps its previous contents.
         await Task.Delay(TimeSpan.FromSeconds(interval), cancellationToken).ConfigureAwait(false);

         try
         {
            await ReloadAsync(cancellationToken).ConfigureAwait(false);
         }
         catch (Exception exception)
         {
            _onLog?.Invoke($"Error during secrets polling: {exception.Message}");
         }
      }
   }

   private async Task ReloadAsync(CancellationToken cancellationToken)
   {
      var (secrets, version) = await GetSecretsAsync(cancellationToken);

      // A new version id on any entry changes the concatenated string and triggers a full
      // re-parse; an equal string leaves Data untouched.
      if (!string.Equals(_lastSecretVersion, version))
      {
         _onLog?.Invoke($"Detected version change from '{_lastSecretVersion}' to '{version}', reloading configuration");
         _lastSecretVersion = version;
         SetData(secrets, true);
      }
   }

   private async Task<(string Secret, string Version)> GetSecretsAsync(CancellationToken cancellationToken)
   {
      var insensitiveSecret = $"{_secretName}_{InsensitiveSecretSuffix}";
      var sensitiveSecret = $"{_secretName}_{SensitiveSecretSuffix}";
      var sensitiveKeysSecret = $"{_secretName}_{SensitiveKeysSecretSuffix}";

      _onLog?.Invoke($"Retrieving secrets: {string.Join(", ", insensitiveSecret, sensitiveSecret, sensitiveKeysSecret)}");

      var batchRequest = new BatchGetSecretValueRequest
      {
         SecretIdList = [insensitiveSecret, sensitiveSecret, sensitiveKeysSecret]
      };

      var batchResponse = await _client.BatchGetSecretValueAsync(batchRequest, cancellationToken);

      var secretsDictionary = batchResponse.SecretValues.AsParallel().ToDictionary(secret => secret.Name,
         secret =>
         {
            // A value without a text form is read from the binary stream as text, decoded from
            // Base64, then turned into UTF-8 text.
            var secretValue = string.IsNullOrWhiteSpace(secret.SecretString)
               ? Encoding.UTF8.GetString(Convert.FromBase64String(new StreamReader(secret.SecretBinary).ReadToEnd()))
               : secret.SecretString;
            
            return (secretValue, secret.VersionId);
         });

      _onLog?.Invoke($"Successfully retrieved {secretsDictionary.Count} secrets");
      return PrepareSecretData(sensitiveSecret, sensitiveKeysSecret, insensitiveSecret, secretsDictionary);
   }

   private (string Secrets, string Version) PrepareSecretData(string sensitiveSecret, string sensitiveKeysSecret, string insensitiveSecret,
      Dictionary<string, (string Secret, string VersionId)> secrets)
   {
      var jsonBuilder = new StringBuilder();

      // Protected values are substituted only when both the sensitive JSON and its key table
      // exist; each key in the parsed table is replaced by its value wherever that text occurs in
      // the JSON.
      if (secrets.ContainsKey(sensitiveKeysSecret) && secrets.ContainsKey(sensitiveSecret))
      {
         jsonBuilder.Append(secrets[sensitiveSecret].Secret);
         var sensitiveKeys = SecretConfigurationFileParser.Parse(secrets[sensitiveKeysSecret].Secret);
         foreach (var key in sensitiveKeys.Keys)
            jsonBuilder.Replace(key, sensitiveKeys[key]);
      }

      if (secrets.ContainsKey(insensitiveSecret))
      {
         if (jsonBuilder.Length == 0)
            jsonBuilder.Append(secrets[insensitiveSecret].Secret);
         else
         {
            // Merges the two objects textually by dropping the first's closing brace and the
            // second's opening one, so {"A":1} and {"B":2} become {"A":1,\n"B":2}.
            jsonBuilder = new StringBuilder(jsonBuilder.ToString().TrimEnd()[..^1]);
            jsonBuilder.Append($",\n{secrets[insensitiveSecret].Secret.TrimStart().TrimStart('{')}");
         }
      }

      var resultJson = jsonBuilder.ToString();

      // The parse only validates: invalid or empty output throws JsonException here, before Data
      // is replaced.
      _ = JsonDocument.Parse(resultJson);

      var newVersion = new StringBuilder();

      // Version ids of all retrieved entries are joined in the order of their names, so adding or
      // removing an entry also changes the result, and the same versions give the same string.
      foreach (var secret in secrets.OrderBy(secret => secret.Key))
         newVersion.Append(secret.Value.VersionId);

      return (resultJson, newVersion.ToString());
   }

   public void Dispose()
   {
      // Setting the source to null makes a second Dispose skip cancellation.
      if (_cancellationToken != null)
      {
         _onLog?.Invoke("Stopping secrets polling");
         _cancellationToken.Cancel();
         _cancellationToken.Dispose();
         _cancellationToken = null;
      }

      try
      {
         // Waits for the loop to finish, so no reload can run after Dispose returns.
         _pollingTask?.GetAwaiter().GetResult();
      }
      catch (TaskCanceledException)
      {
      }

      _pollingTask = null;
      _client.Dispose();
      _onLog?.Invoke("AmazonSecretsManagerConfigurationProvider disposed");
   }

   /// <summary>
   /// Replaces Data wholesale; OnReload, which notifies change-token listeners, is raised only from
   /// the polling path.
   /// </summary>
   private void SetData(string secrets, bool triggerReload = false)
   {
      Data = SecretConfigurationFileParser.Parse(secrets);

      if (triggerReload)
      {
         _onLog?.Invoke("Configuration reloaded due to secrets change");
         OnReload();
      }
   }
}
