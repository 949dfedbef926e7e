namespace MinoNex;

/// <summary>
/// Read by the configuration manager from a setting's tags: admin-only settings can be changed by
/// the server's admins alone.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
