/*
 * Plays the host of the library: builds a configuration from the secrets that the environment
 * names and prints every setting as key=value, sorted. With reloading on, it prints them again on
 * each reload until Enter is pressed.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

using Sellerix.AWSSecretManager;

var builder = new ConfigurationBuilder();
builder.AddSecrets();
var configuration = builder.Build();

void Print()
{
   foreach (var setting in configuration.AsEnumerable().Where(setting => setting.Value != null).OrderBy(setting => setting.Key))
      Console.WriteLine($"{setting.Key}={setting.Value}");
}

Print();

if (EnvironmentVariables.ReloadOnChange)
{
   using var changes = ChangeToken.OnChange(configuration.GetReloadToken, Print);
   Console.ReadLine();
}

((IDisposable)configuration).Dispose();
