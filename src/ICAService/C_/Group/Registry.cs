using Microsoft.Win32;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Possible statuses for a configuration policy
    /// </summary>
    public enum PolicyState
    {
        enabled = 0,
        disabled = 1,
        notconfigured = 2,
        unknown = 3,
    }
}
