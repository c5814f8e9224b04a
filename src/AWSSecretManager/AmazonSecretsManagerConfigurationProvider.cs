/*
 * Exposes one Secrets Manager secret as configuration data, parsed by
 * SecretConfigurationFileParser.Parse. Load fetches the secret's AWSCURRENT value and version id,
 * fills Data, and records the version. When reloadOnChange is set, it starts a background loop
 * that fetches again after each interval. It replaces Data and raises a reload only when the
 * version id differs. Dispose stops that loop, waits for it, and then disposes the client.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;
using Microsoft.Extensions.Configuration;
using Sellerix.Configuration;
using System.Text;

namespace AWSSecretManager
{
    public class AmazonSecretsManagerConfigurationProvider : ConfigurationProvider, IDisposable
    {
        public IAmazonSecretsManager Client { get; }

        private readonly string _region;
        private readonly string _secretName;
        private readonly bool _reloadOnChange;
        private readonly int _refreshInterval;
        private AWSCredentials _credentials;
        private StringBuilder? _lastSecretVersion;
        private Task? _pollingTask;
        private CancellationTokenSource? _cancellationToken;

        public AmazonSecretsManagerConfigurationProvider(string region, string secretName, bool reloadOnChange, int refreshInterval, AWSCredentials? credentials = null)
        {
            _region = region;
            _secretName = secretName;
            _reloadOnChange = reloadOnChange;
            _refreshInterval = refreshInterval;
            _credentials = credentials!;

            var regionEndpoint = RegionEndpoint.GetBySystemName(_region);
            // With no credentials given, the SDK client resolves them through its default
            // credential chain.
            Client = _credentials != null ? new AmazonSecretsManagerClient(_credentials, regionEndpoint) : new AmazonSecretsManagerClient(regionEndpoint);
        }

        public override void Load()
        {
            // ConfigurationProvider.Load is synchronous, so the async fetch blocks here until the
            // secret is read.
            LoadAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        private async Task LoadAsync()
        {
            var (secrets, version) = await GetSecretsAsync();

            // No reload signal is raised on the first fill.
            SetData(secrets: secrets, triggerReload: false);

            // A StringBuilder is used so ReloadAsync can overwrite the stored version in place.
            _lastSecretVersion = new StringBuilder(version);

            if (_reloadOnChange)
            {
                // A repeated Load, as IConfigurationRoot.Reload makes, stops the loop of the one
                // before.
                _cancellationToken?.Cancel();
                _cancellationToken = new();
                // The task is not awaited; it is kept so Dispose can wait for it.
                _pollingTask = PollForChangesAsync(_refreshInterval, _cancellationToken.Token);
            }
        }

        private async Task PollForChangesAsync(int interval, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The interval is in seconds, so 300 polls every five minutes. On cancellation the
                // delay throws outside the try, which ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(interval), cancellationToken).ConfigureAwait(false);

                // A failed fetch or parse is swallowed, so the previous Data stays and the loop
                // tries again after the next delay.
                try
                {
                    await ReloadAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {}
            }
        }

        private async Task ReloadAsync(CancellationToken cancellationToken)
        {
            var (secrets, version) = await GetSecretsAsync(cancellationToken);

            // If both sides are "v1", nothing is parsed or signalled. Only a new version id
            // replaces Data.
            if (!string.Equals(_lastSecretVersion?.ToString(), version))
            {
                _lastSecretVersion?.Clear();
                _lastSecretVersion?.Append(version);

                SetData(secrets: secrets, triggerReload: true);
            }
        }

        private async Task<(string, string)> GetSecretsAsync(CancellationToken cancellationToken = default)
        {
            var request = new GetSecretValueRequest
            {
                SecretId = _secretName,
                VersionStage = "AWSCURRENT"
            };

            var response = await Client.GetSecretValueAsync(request, cancellationToken);
            string secrets;

            if (response.SecretString != null)
            {
                secrets = response.SecretString;
            }
            else
            {
                // A binary secret is read as text, Base64-decoded, and then read as UTF-8.
                var reader = new StreamReader(response.SecretBinary);
                secrets = Encoding.UTF8.GetString(Convert.FromBase64String(reader.ReadToEnd()));
            }

            return (secrets, response.VersionId);
        }
        public void Dispose()
        {
            // Cancel the task and wait for it to finish.
            _cancellationToken?.Cancel();
            _cancellationToken?.Dispose();
            _cancellationToken = null;

            try
            {
                // This waits for the loop to end; the cancelled delay surfaces as
                // TaskCanceledException.
                _pollingTask?.GetAwaiter().GetResult();
            }
            catch (TaskCanceledException)
            {}

            _pollingTask = null;
            Client.Dispose();
        }

        private void SetData(string? secrets, bool triggerReload)
        {
            // This replaces the whole key set rather than merging, so keys dropped from the secret
            // disappear.
            Data = SecretConfigurationFileParser.Parse(secrets);

            if (triggerReload)
            {
                // OnReload fires the provider's change token so listeners see the new values.
                OnReload();
            }
        }
    }
}
