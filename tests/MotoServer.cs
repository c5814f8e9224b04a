/*
 * Starts moto_server, the stand-in for AWS Secrets Manager, on a free port of 127.0.0.1 for the
 * whole test collection, points the AWS SDK at it through the environment, and creates and changes
 * secrets through the SDK's own client. The collection runs its tests one at a time, since they set
 * environment variables.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

using Amazon;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

namespace Sellerix.AWSSecretManager.Tests;

[CollectionDefinition(Name)]
public class MotoCollection : ICollectionFixture<MotoServer>
{
   public const string Name = "moto";
}

public sealed class MotoServer : IDisposable
{
   public const string Region = "us-east-1";

   private readonly Process _process;
   private readonly AmazonSecretsManagerClient _client;

   public MotoServer()
   {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();

      _process = Process.Start(new ProcessStartInfo("moto_server", $"-H 127.0.0.1 -p {port}") { RedirectStandardError = true, RedirectStandardOutput = true })!;
      _process.BeginErrorReadLine();
      _process.BeginOutputReadLine();

      var url = $"http://127.0.0.1:{port}";
      using var http = new HttpClient();
      Assert.True(SpinWait.SpinUntil(() => http.GetAsync(url).ContinueWith(answer => answer.IsCompletedSuccessfully).Result, TimeSpan.FromSeconds(30)), "moto_server did not answer");

      Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", url);
      Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "test");
      Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "test");
      // Keeps the SDK's credential lookup off the instance metadata address.
      Environment.SetEnvironmentVariable("AWS_EC2_METADATA_DISABLED", "true");
      _client = new AmazonSecretsManagerClient(RegionEndpoint.USEast1);
   }

   /// <summary>Creates the secret, or stores a new version of it; binary secrets hold the Base64 text of the JSON.</summary>
   public void Put(string name, string json, bool binary = false)
   {
      var bytes = binary ? new MemoryStream(Encoding.UTF8.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)))) : null;
      try
      {
         _client.PutSecretValueAsync(new PutSecretValueRequest { SecretId = name, SecretString = binary ? null : json, SecretBinary = bytes }).GetAwaiter().GetResult();
      }
      catch (ResourceNotFoundException)
      {
         _client.CreateSecretAsync(new CreateSecretRequest { Name = name, SecretString = binary ? null : json, SecretBinary = bytes }).GetAwaiter().GetResult();
      }
   }

   public static string Settings(IConfiguration configuration) =>
      string.Join(";", configuration.AsEnumerable().Where(setting => setting.Value != null).OrderBy(setting => setting.Key).Select(setting => $"{setting.Key}={setting.Value}"));

   public static Task Reloaded(IConfigurationRoot root)
   {
      var reloaded = new TaskCompletionSource();
      ChangeToken.OnChange(root.GetReloadToken, () => reloaded.TrySetResult());
      return reloaded.Task;
   }

   public void Dispose()
   {
      _client.Dispose();
      _process.Kill(entireProcessTree: true);
      _process.WaitForExit();
   }
}

/// <summary>Collects a provider's log messages, and waits for them with a bound.</summary>
public sealed class Log
{
   private readonly List<string> _messages = [];

   public void Add(string message)
   {
      lock (_messages)
         _messages.Add(message);
   }

   public int Count(string text)
   {
      lock (_messages)
         return _messages.Count(message => message.Contains(text));
   }

   public void WaitFor(string text, int count) =>
      Assert.True(SpinWait.SpinUntil(() => Count(text) >= count, TimeSpan.FromSeconds(15)), $"no {count} messages '{text}'");
}
