/*
 * Reads and writes one settings object of type T as JSON at a fixed path, writing it indented;
 * loading returns null when the file does not exist.
 */
using System.Text.Json;

namespace SolnoNix.Encoder.Core.Settings;

// https://stackoverflow.com/a/40464474
public class SettingsManager<T> where T : class
{
    private readonly JsonSerializerOptions _options;
    private readonly string _filePath;

    public SettingsManager(string filePath)
    {
        _filePath = filePath;

        _options = new JsonSerializerOptions { WriteIndented = true };
    }

    public T? LoadSettings()
    {
        if (!File.Exists(_filePath))
        {
            // A missing file yields null rather than defaults, so callers must supply their own.
            return null;
        }

        string json = File.ReadAllText(_filePath);

        return
            JsonSerializer.Deserialize<T>(json);
    }

    public void SaveSettings(T? settings)
    {
        // A null settings value is written as the JSON literal null, which loads back as null.
        string jsonString = JsonSerializer.Serialize(settings, _options)!;
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!); // first run: the folder doesn't exist yet
        File.WriteAllText(_filePath, jsonString);
    }
}
