using System;
using System.IO;
using System.Text.Json;

namespace QuateNo.Pw.Services
{
    public sealed class SettingsService
    {
        private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuateNo", "settings.json");

        /// <summary>
        /// A missing or unreadable file gives new settings, so the window starts on its default gateway.
        /// </summary>
        public AppSettings Load()
        {
            try
            {
                if (File.Exists(_path)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path)) ?? new AppSettings();
            }
            catch { }
            return new AppSettings();
        }

        /// <summary>
        /// A failed write is dropped; the selection then lasts for this run only.
        /// </summary>
        public void Save(AppSettings settings)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(settings));
            }
            catch { }
        }
    }
}
