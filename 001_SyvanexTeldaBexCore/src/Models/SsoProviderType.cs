namespace Syvanex.TeldaBex.Core.Models;

public enum SsoProviderType
{
    GenericOidc
}
