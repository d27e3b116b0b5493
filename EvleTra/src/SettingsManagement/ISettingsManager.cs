namespace EvleTra.SettingsManagement;

/// <summary>
/// Identifies a settings projection that can serialize and deserialize shared plugin configuration.
/// </summary>
public interface ISettingsManager
{
    /// <summary>
    /// Gets the logical file name for the settings projection.
    /// </summary>
    string ConfigName { get; }

    /// <summary>
    /// Persists the settings projection.
    /// </summary>
    void Serialize();

    /// <summary>
    /// Restores the settings projection.
    /// </summary>
    void Deserialize();
}
