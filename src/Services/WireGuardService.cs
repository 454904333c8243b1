/*
 * Manages the device's WireGuard key pair and tunnels by running the WireGuard command-line tools
 * as child processes. Every tool call goes through RunAsync, which starts the tool, feeds it
 * optional standard input and collects its exit code and output. RunWgAsync turns a non-zero exit
 * into an exception, while the connect and disconnect methods turn it into a false result with a
 * message. The key file and tunnel configs live under the QuateNo folder in LocalApplicationData.
 * The tests call EnsureDeviceKeyPairAsync, then BuildDynamicConfig, then ConnectConfigAsync, and
 * DisconnectAsync later removes the tunnel by the same name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace QuateNo.Pw.Services
{
    /// <summary>
    /// Drives WireGuard for Windows: its wg.exe makes the device key pair and its wireguard.exe
    /// installs and removes tunnel services.
    /// </summary>
    public sealed class WireGuardService
    {
        public sealed record DeviceKeyPair(string PrivateKey, string PublicKey);

        /// <summary>
        /// Holds device-key.txt and the tunnels subfolder.
        /// </summary>
        private readonly string _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuateNo");
        private readonly string _wireGuardDir;

        public WireGuardService()
        {
            // QUATENO_WIREGUARD_DIR, when set, replaces the Program Files WireGuard folder. Either
            // value is trimmed, so stray spaces in the variable don't spoil the path, and it is
            // read only here, so later changes have no effect on this instance.
            _wireGuardDir = (Environment.GetEnvironmentVariable("QUATENO_WIREGUARD_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard")).Trim();
        }

        /// <summary>
        /// Only wireguard.exe is checked; wg.exe may still be missing, and then key generation
        /// throws even though this is true.
        /// </summary>
        public bool Installed => File.Exists(Path.Combine(_wireGuardDir, "wireguard.exe"));

        /// <summary>
        /// The pair is made once and kept beside device-id.txt. A tool that fails to start or exits
        /// non-zero throws; the window shows the message.
        /// </summary>
        public async Task<DeviceKeyPair> EnsureDeviceKeyPairAsync()
        {
            var path = Path.Combine(_dataDir, "device-key.txt");
            if (File.Exists(path))
            {
                // Trimming drops the \r of CRLF line endings and RemoveEmptyEntries drops blank
                // lines, so the file written below splits into exactly two entries.
                var lines = (await File.ReadAllTextAsync(path)).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Any other count, such as a truncated or hand-edited file, falls through and a
                // new pair overwrites the file; the contents are not checked to be keys.
                if (lines.Length == 2) return new DeviceKeyPair(lines[0], lines[1]);
            }

            var privateKey = await RunWgAsync("genkey", null);
            // pubkey reads the private key from standard input and prints the matching public key.
            var publicKey = await RunWgAsync("pubkey", privateKey);
            Directory.CreateDirectory(_dataDir);
            // Both tools have already succeeded here, so a failure throws before any file is
            // written.
            await File.WriteAllTextAsync(path, privateKey + "\n" + publicKey + "\n");
            return new DeviceKeyPair(privateKey, publicKey);
        }

        public static string BuildDynamicConfig(DeviceKeyPair keys, string address, string endpoint, string serverPublicKey, int mtu) =>
            "[Interface]\n" +
            $"PrivateKey = {keys.PrivateKey}\n" +
            $"Address = {address}\n" +
            $"MTU = {mtu}\n" +
            "\n" +
            "[Peer]\n" +
            $"PublicKey = {serverPublicKey}\n" +
            $"Endpoint = {endpoint}\n" +
            "AllowedIPs = 0.0.0.0/0, ::/0\n" +
            "PersistentKeepalive = 25\n";

        /// <summary>
        /// Writes the config to the tunnels folder and installs it as a tunnel service named after
        /// the file.
        /// </summary>
        public async Task<(bool ok, string configPath, string detail)> ConnectConfigAsync(string tunnelName, string config)
        {
            // The tunnel name becomes the file name and so the service name, which is why
            // DisconnectAsync must be given the same tunnelName.
            var configPath = Path.Combine(_dataDir, "tunnels", tunnelName + ".conf");
            // Any exception, from creating the folder, writing the file or starting the process,
            // becomes a false result, and configPath is returned even then.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
                // A file of the same name is overwritten first; if that tunnel is already
                // installed, the tool fails and its message comes back in detail.
                await File.WriteAllTextAsync(configPath, config);
                var (exitCode, output, error) = await RunAsync("wireguard.exe", null, "/installtunnelservice", configPath);
                return exitCode == 0 ? (true, configPath, "Tunnel " + tunnelName + " is up.") : (false, configPath, Failure(exitCode, output, error));
            }
            catch (Exception ex) { return (false, configPath, "Could not start the connect engine: " + ex.Message); }
        }

        public async Task<(bool ok, string detail)> DisconnectAsync(string tunnelName)
        {
            try
            {
                // Takes the tunnel name, not a config path; a tunnel that is not installed makes
                // the tool exit non-zero and gives false with its text.
                var (exitCode, output, error) = await RunAsync("wireguard.exe", null, "/uninstalltunnelservice", tunnelName);
                return exitCode == 0 ? (true, "Tunnel " + tunnelName + " is down.") : (false, Failure(exitCode, output, error));
            }
            catch (Exception ex) { return (false, "Could not start the connect engine: " + ex.Message); }
        }

        private async Task<string> RunWgAsync(string command, string? input)
        {
            var (exitCode, output, error) = await RunAsync("wg.exe", input, command);
            // Unlike the connect methods, a failure here throws, carrying the tool's text, so
            // EnsureDeviceKeyPairAsync stops before writing the key file.
            if (exitCode != 0) throw new InvalidOperationException(Failure(exitCode, output, error));
            return output;
        }

        /// <summary>
        /// Prefers standard error, then standard output, then a generic line; exit code 1 with both
        /// streams empty gives "The connect engine exited with code 1.".
        /// </summary>
        private static string Failure(int exitCode, string output, string error) =>
            error.Length > 0 ? error : output.Length > 0 ? output : $"The connect engine exited with code {exitCode}.";

        /// <summary>
        /// Runs a tool from the WireGuard folder and gives its exit code and its trimmed output and
        /// error output.
        /// </summary>
        private async Task<(int exitCode, string output, string error)> RunAsync(string tool, string? input, params string[] arguments)
        {
            // Shell execution must be off for the streams to be redirected; CreateNoWindow keeps a
            // console from appearing.
            var start = new ProcessStartInfo(Path.Combine(_wireGuardDir, tool))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ArgumentList passes each argument as its own item, so a config path with spaces
            // needs no manual quoting.
            foreach (var argument in arguments) start.ArgumentList.Add(argument);

            // A missing executable makes Process.Start throw here.
            using var process = Process.Start(start)!;
            // Both output reads start before input is written or exit awaited, so a tool that
            // fills one pipe cannot stall while the other is waited on.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (input != null) await process.StandardInput.WriteLineAsync(input);
            // Closing standard input even without input gives the tool end-of-file, so one that
            // reads stdin does not wait forever.
            process.StandardInput.Close();
            await process.WaitForExitAsync();
            // Trim removes the trailing newline the tools print, which would otherwise end up
            // inside the keys.
            return (process.ExitCode, (await output).Trim(), (await error).Trim());
        }
    }
}
