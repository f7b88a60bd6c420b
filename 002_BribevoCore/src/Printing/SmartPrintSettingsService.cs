/*
 * Loads and saves SmartPrintSettings as JSON at one path fixed at construction.
 * LoadOrCreateDefault returns defaults without saving when the path is blank, and writes defaults
 * first when the file is missing. Otherwise it deserializes, and errors from an unreadable file or
 * bad JSON reach the caller.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace Bribevo.Core.Printing
{
    public sealed class SmartPrintSettingsService
    {
        private readonly string _settingsPath;

        public SmartPrintSettingsService(string settingsPath)
        {
            _settingsPath = settingsPath;
        }

        public SmartPrintSettings LoadOrCreateDefault()
        {
            if (string.IsNullOrWhiteSpace(_settingsPath))
            {
                return SmartPrintSettings.CreateDefault();
            }

            if (!File.Exists(_settingsPath))
            {
                // Saving here means the next load reads this file instead of rebuilding defaults.
                var created = SmartPrintSettings.CreateDefault();
                Save(created);
                return created;
            }

            using (var stream = File.OpenRead(_settingsPath))
            {
                var serializer = new DataContractJsonSerializer(typeof(SmartPrintSettings));
                return serializer.ReadObject(stream) as SmartPrintSettings ?? SmartPrintSettings.CreateDefault();
            }
        }

        public void Save(SmartPrintSettings settings)
        {
            // A blank path or null settings make Save a silent no-op; File.Create below replaces
            // any existing file.
            if (string.IsNullOrWhiteSpace(_settingsPath) || settings == null)
            {
                return;
            }

            var directory = Path.GetDirectoryName(_settingsPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var stream = File.Create(_settingsPath))
            {
                var serializer = new DataContractJsonSerializer(typeof(SmartPrintSettings));
                serializer.WriteObject(stream, settings);
            }
        }
    }
}
