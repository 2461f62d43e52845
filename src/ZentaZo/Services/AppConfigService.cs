using System.IO;
using System.Text.Json;
using ZentaZo.Models;

namespace ZentaZo.Services
{
    public class AppConfigService
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

        private static string SettingsPath => Path.Combine(AppPaths.DataDir, "settings.json");

        /// <summary>
        /// A missing file or a JSON null gives default settings; malformed JSON throws.
        /// </summary>
        public AppSettings Load()
        {
            if (!File.Exists(SettingsPath))
                return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
        }

        public void Save(AppSettings settings)
        {
            // Overwrites the whole file; WriteIndented keeps it readable by hand.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        }
    }
}
