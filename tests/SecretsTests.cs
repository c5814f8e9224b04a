/*
 * The jobs of the three-secret provider, run as a caller joins them: AddSecrets or
 * AddAmazonSecretsManager on a ConfigurationBuilder, Build, then the built configuration; and
 * EnvironmentVariables.
 */
using Amazon.Runtime;

using Microsoft.Extensions.Configuration;

using Sellerix.Configuration;
using Sellerix.Configuration.Enums;

namespace Sellerix.AWSSecretManager.Tests;

/// <summary>
/// The shared collection supplies the one MotoServer and keeps these tests from overlapping others
/// that set process-wide environment variables.
/// </summary>
[Collection(MotoCollection.Name)]
public class SecretsTests(MotoServer moto)
{
   /// <summary>
   /// Reads the secrets name_sen, name_sen_keys and name_insen; the cast to ConfigurationRoot lets
   /// tests dispose the result.
   /// </summary>
   private static ConfigurationRoot Build(string name, Log? log = null, bool reload = false) =>
      (ConfigurationRoot)new ConfigurationBuilder().AddAmazonSecretsManager(MotoServer.Region, name, reload, 1, onLog: log == null ? null : log.Add).Build();

   [Fact]
   public void AddSecrets_LoadsTheSecretsTheEnvironmentNames()
   {
      // With the name env, the secrets read are env_sen, env_sen_keys and env_insen; the #P# value
      // in env_sen is replaced by its entry in env_sen_keys, giving Db:Password=s3cr3t.
      moto.Put("env_sen", """{"Db":{"Password":"#P#"}}""");
      moto.Put("env_sen_keys", """{"#P#":"s3cr3t"}""");
      moto.Put("env_insen", """{"Logging":{"Level":"Info"}}""");
      Environment.SetEnvironmentVariable(Constants.SecretsName, "env");
      Environment.SetEnvironmentVariable(Constants.SecretsRegion, MotoServer.Region);

      var builder = new ConfigurationBuilder();
      builder.AddSecrets();
      // Cleared before Build so later tests never see it; the expected settings show the source
      // already holds the name.
      Environment.SetEnvironmentVariable(Constants.SecretsName, null);

      Assert.Equal("Db:Password=s3cr3t;Logging:Level=Info", MotoServer.Settings(builder.Build()));
   }

   [Fact]
   public void AddSecrets_WithABlankNameLeavesTheBuilderUnchanged()
   {
      // A name of only a space counts as no name, so AddSecrets adds no source.
      Environment.SetEnvironmentVariable(Constants.SecretsName, " ");
      var builder = new ConfigurationBuilder();

      builder.AddSecrets();
      Environment.SetEnvironmentVariable(Constants.SecretsName, null);

      Assert.Empty(builder.Sources);
   }

   [Fact]
   public void AddAmazonSecretsManager_UsesTheGivenCredentialsAndLog()
   {
      moto.Put("creds_insen", """{"A":"1"}""");
      // Clearing the recorded type first means the last check can only pass if this call records
      // AWS.
      ConfigurationVariables.ConfigurationProviderTypeValue = null;
      var log = new Log();
      // Without the environment's credentials, only the given ones can sign the request.
      Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", null);
      Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", null);
      try
      {
         var configuration = new ConfigurationBuilder().AddAmazonSecretsManager(MotoServer.Region, "creds", false, 1, new BasicAWSCredentials("given", "given"), log.Add).Build();

         Assert.Equal("1", configuration["A"]);
      }
      finally
      {
         Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "test");
         Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "test");
      }
      Assert.Equal(1, log.Count("Loaded secrets for 'creds'"));
      Assert.Equal(ConfigurationProviderType.AWS, ConfigurationVariables.ConfigurationProviderTypeValue);
   }

   [Theory]
   // _sen ending in a nested section, merged with _insen
   [InlineData("nested", """{"Db":{"Password":"#P#"}}""", """{"#P#":"s3cr3t"}""", """{"Log":{"Level":"Info"}}""", "Db:Password=s3cr3t;Log:Level=Info")]
   // one section split between _sen and _insen keeps both parts
   [InlineData("split", """{"Db":{"Password":"#P#"}}""", """{"#P#":"x"}""", """{"Db":{"Host":"h"}}""", "Db:Host=h;Db:Password=x")]
   // _insen alone; arrays, numbers and true
   [InlineData("insen", null, null, """{"Hosts":["a","b"],"Port":5432,"On":true}""", "Hosts:0=a;Hosts:1=b;On=true;Port=5432")]
   // _sen with _sen_keys alone
   [InlineData("sen", """{"Key":"#K#","Other":"#K#-2"}""", """{"#K#":"v"}""", null, "Key=v;Other=v-2")]
   // _sen without _sen_keys is left out
   [InlineData("nokeys", """{"Key":"#K#"}""", null, """{"A":"1"}""", "A=1")]
   public void Load_MergesTheThreeSecrets(string name, string? sensitive, string? keys, string? insensitive, string expected)
   {
      // Each row creates only the secrets it supplies, under its own prefix; in the sen row,
      // replacing #K# in #K#-2 with v gives v-2.
      if (sensitive != null) moto.Put($"{name}_sen", sensitive);
      if (keys != null) moto.Put($"{name}_sen_keys", keys);
      if (insensitive != null) moto.Put($"{name}_insen", insensitive);

      Assert.Equal(expected, MotoServer.Settings(Build(name)));
   }

   [Fact]
   public void Load_DecodesABinarySecret()
   {
      // The stored bytes are the Base64 text of the JSON, which the provider decodes before
      // parsing.
      moto.Put("binary_insen", """{"A":"1"}""", binary: true);

      Assert.Equal("A=1", MotoServer.Settings(Build("binary")));
   }

   [Theory]
   [InlineData("missing", null)]
   [InlineData("notjson", "not json")]
   public void Load_ThrowsWhenNothingUsableIsFound(string name, string? insensitive)
   {
      if (insensitive != null) moto.Put($"{name}_insen", insensitive);

      // A row with no secret at all and a row whose text is not JSON both throw from Build;
      // ThrowsAny accepts any exception type.
      Assert.ThrowsAny<Exception>(() => Build(name));
   }

   [Fact]
   public async Task Reload_ReplacesTheSettingsOnlyForAValidNewVersion()
   {
      moto.Put("reload_insen", """{"A":"1"}""");
      var log = new Log();
      using var root = Build("reload", log, reload: true);
      // The subscription is made before any change, so the task completes on the first reload
      // after this point.
      var reloaded = MotoServer.Reloaded(root);

      // Waiting for three successful polls of an unchanged secret shows that polling alone fires
      // no reload.
      log.WaitFor("Successfully retrieved", 3);
      Assert.False(reloaded.IsCompleted);

      moto.Put("reload_insen", """{"A":"2"}""");
      await reloaded.WaitAsync(TimeSpan.FromSeconds(15));
      Assert.Equal("2", root["A"]);

      reloaded = MotoServer.Reloaded(root);
      moto.Put("reload_insen", "not json");
      log.WaitFor("Error during secrets polling", 1);
      // Text that is not JSON is logged as a polling error; no reload fires and A keeps the last
      // valid value.
      Assert.False(reloaded.IsCompleted);
      Assert.Equal("2", root["A"]);
   }

   [Fact]
   public async Task Dispose_StopsThePolling()
   {
      moto.Put("dispose_insen", """{"A":"1"}""");
      var log = new Log();
      var root = Build("dispose", log, reload: true);
      log.WaitFor("Successfully retrieved", 2);

      // Running Dispose on the pool under a time bound makes a dispose that never returns fail the
      // test.
      await Task.Run(root.Dispose).WaitAsync(TimeSpan.FromSeconds(15));

      // A provider that still polls sees the change; the disposed one must not.
      var watchLog = new Log();
      // Once a second provider on the same secret reads A=2, the disposed root still holding 1
      // shows its polling ended.
      using var watch = Build("dispose", watchLog, reload: true);
      moto.Put("dispose_insen", """{"A":"2"}""");
      watchLog.WaitFor("Successfully retrieved", 4);
      Assert.Equal("2", watch["A"]);
      Assert.Equal("1", root["A"]);
   }

   [Fact]
   public void EnvironmentVariables_FollowTheEnvironment()
   {
      Environment.SetEnvironmentVariable(Constants.SecretsRegion, "eu-west-1");
      Environment.SetEnvironmentVariable(Constants.SecretsName, "app");
      Environment.SetEnvironmentVariable(Constants.ReloadOnChange, "true");
      Environment.SetEnvironmentVariable(Constants.RefreshInterval, "300");
      // Each property reads the environment when accessed, converting "true" to true and "300" to
      // 300.
      Assert.Equal(("eu-west-1", "app", true, 300),
         (EnvironmentVariables.SecretsRegion, EnvironmentVariables.SecretsName, EnvironmentVariables.ReloadOnChange, EnvironmentVariables.RefreshInterval));

      foreach (var name in new[] { Constants.SecretsRegion, Constants.SecretsName, Constants.ReloadOnChange, Constants.RefreshInterval })
         Environment.SetEnvironmentVariable(name, null);
      // Once unset, the strings read as empty rather than null, and the flag and interval as false
      // and 0.
      Assert.Equal(("", "", false, 0),
         (EnvironmentVariables.SecretsRegion, EnvironmentVariables.SecretsName, EnvironmentVariables.ReloadOnChange, EnvironmentVariables.RefreshInterval));
   }
}
