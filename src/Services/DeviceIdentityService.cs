/*
 * Gives the machine a stable identifier saved in a hidden file under local application data.
 * Contents that parse as a GUID are reused; otherwise a new GUID is created and saving is
 * attempted. Read and write errors are ignored, so construction still yields an id, which may
 * change between runs if saving fails.
 */
using System;
using System.IO;

namespace QuateNo.Pw.Services
{
    public sealed class DeviceIdentityService
    {
        private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuateNo", "device-id.txt");
        public string DeviceId { get; }

        public DeviceIdentityService()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            try
            {
                if (File.Exists(_path))
                {
                    var existing = File.ReadAllText(_path).Trim();
                    if (Guid.TryParse(existing, out _)) { DeviceId = existing; return; }
                }
            }
            catch { }

            // Format "N" gives 32 hex digits without hyphens, which Guid.TryParse accepts on the
            // next run.
            DeviceId = Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(_path, DeviceId);
                File.SetAttributes(_path, FileAttributes.Hidden);
            }
            catch { }
        }
    }
}
