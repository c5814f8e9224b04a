/*
 * The older single-secret provider, added by a caller straight to a ConfigurationRoot.
 */
using Microsoft.Extensions.Configuration;

using SingleSecretProvider = AWSSecretManager.AmazonSecretsManagerConfigurationProvider;

namespace Sellerix.AWSSecretManager.Tests;

[Collection(MotoCollection.Name)]
public class SingleSecretProviderTests(MotoServer moto)
{
   [Theory]
   [InlineData("single_text", false)]
   [InlineData("single_binary", true)]
   public async Task Provider_LoadsTheSecretAndReloadsANewVersion(string name, bool binary)
   {
      // Each row stores the JSON as text or as Base64 bytes.
      moto.Put(name, """{"Db":{"Host":"h1"}}""", binary);
      // The provider is handed straight to a ConfigurationRoot, which loads it on construction;
      // nested JSON flattens to Db:Host.
      using var root = new ConfigurationRoot(new List<IConfigurationProvider> { new SingleSecretProvider(MotoServer.Region, name, true, 1) });
      Assert.Equal("h1", root["Db:Host"]);

      // Subscribing before the new version is stored ensures its reload completes the task; the
      // bounded wait fails instead of hanging.
      var reloaded = MotoServer.Reloaded(root);
      moto.Put(name, """{"Db":{"Host":"h2"}}""", binary);

      await reloaded.WaitAsync(TimeSpan.FromSeconds(15));
      Assert.Equal("h2", root["Db:Host"]);
   }
}
