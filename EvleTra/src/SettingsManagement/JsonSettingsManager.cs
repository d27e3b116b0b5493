using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;

namespace EvleTra.SettingsManagement;

internal class SettingsConstants
{
    internal static readonly string VENDOR_NAME = "SYNONIX";
    internal static readonly string REVIT_PLUGINS = "RevitPlugins";
    internal static readonly string SETTINGS_FOLDER_NAME = "Settings";
}

/// <summary>
/// JSON dataset settings manager
/// </summary>
public class JsonSettingsManager<T> :
    ISettingsManager
    where T : new()
{
    /// <summary>
    /// To deserialize dataset
    /// </summary>
    /// <param name="configName">Config name</param>
    public JsonSettingsManager(string configName)
    {
        SetPaths(configName);
    }

    /// <summary>
    /// Create manager for a dataset to save as json
    /// </summary>
    /// <param name="configName">Config name</param>
    /// <param name="dataset">Dataset to save</param>
    public JsonSettingsManager(string configName, T dataset)
    {
        Dataset = dataset;
        SetPaths(configName);
    }

    /// <summary>
    /// Settings are per user, under the application data folder, in a vendor, plugins and settings
    /// subfolder. The folder is created here, so a save does not fail because the folder is
    /// missing.
    /// </summary>
    private void SetPaths(string configName)
    {
        // ".json" is always appended, so configName must not include the extension.
        ConfigName = configName + ".json";
        var locationFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            SettingsConstants.VENDOR_NAME,
            SettingsConstants.REVIT_PLUGINS,
            SettingsConstants.SETTINGS_FOLDER_NAME);
        if (!Directory.Exists(locationFolder))
            Directory.CreateDirectory(locationFolder);
        LocationFolder = locationFolder;
        FullPath = Path.Combine(LocationFolder, ConfigName);
    }

    /// <summary>
    /// Config file name
    /// </summary>
    public string ConfigName { get; private set; }

    private string LocationFolder { get; set; }
    private string FullPath { get; set; }

    /// <summary>
    /// Dataset
    /// </summary>
    public T Dataset { get; set; }

    /// <summary>
    /// Serialize dataset to json file
    /// </summary>
    public void Serialize()
    {
        try
        {
            var json = JsonConvert.SerializeObject(Dataset);
            File.WriteAllText(FullPath, json);
        }
        catch (Exception)
        {
            // Any write failure becomes a general exception that carries the path, and the
            // original error is not kept as the inner exception.
            throw new Exception("Не удалось сохранить настройки по пути - " + FullPath);
        }
    }

    /// <summary>
    /// Deserialize dataset from json file
    /// </summary>
    /// <exception cref="Exception">Dictionaryis locked or corrupted</exception>
    public void Deserialize()
    {
        try
        {
            // A missing file is not an error and gives a default dataset, so the first run works
            // without a saved file.
            if (!File.Exists(FullPath))
            {
                Dataset = new T();
                return;
            }

            var dataset = JsonConvert.DeserializeObject<T>(
                File.ReadAllText(FullPath));
            // A file holding the JSON literal null also falls back to a new default instance.
            if (dataset is null)
            {
                Dataset = new();
                return;
            }
            Dataset = dataset;
        }
        catch (Exception)
        {
            throw new Exception("Не удалось прочитать настройки по пути - " + FullPath);
        }
    }

    /// <summary>
    /// Create new dataset
    /// </summary>
    protected T GetObject()
    {
        return new T();
    }
}
