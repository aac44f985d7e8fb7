namespace Syvanex.TeldaBex.Core.Models;

// The console reads the name back from the provider list (MapSsoProvider) and sends it as given.
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<SsoProviderType>))]
public enum SsoProviderType
{
    GenericOidc
}
