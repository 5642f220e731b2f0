using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Ixralin.Overlay.Services;

/// <summary>
/// Who this rig is to the server function: the install id (made and saved once), a hash of the
/// machine's identity, the rig name, the app version, and the token registration hands out.
/// </summary>
internal sealed class RigIdentity
{
    public Guid InstallId { get; }
    /// <summary>SHA-256 of the machine's identifiers; the raw ids never leave the rig.</summary>
    public string HwidHash { get; }
    public string MachineName { get; }
    public string AppVersion { get; }
    public Guid? RigToken { get; set; }

    /// <summary>The config's supabase_url project's function when set, else the built-in one.</summary>
    public string FunctionUrl { get; }

    public RigIdentity(AppConfig config, string appVersion)
    {
        if (config.InstallId is not { } id || id == Guid.Empty)
        {
            id = Guid.NewGuid();
            config.InstallId = id;
            config.Save();
        }
        InstallId = id;
        HwidHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Environment.MachineName + "|" + MachineId()))).ToLowerInvariant();
        MachineName = config.ResolvedRigName;
        AppVersion = appVersion;
        RigToken = config.RigToken;
        FunctionUrl = string.IsNullOrWhiteSpace(config.SupabaseUrl)
            ? IxralinClient.IngestUrl
            : config.SupabaseUrl.TrimEnd('/') + "/functions/v1/ixralin";
    }

    /// <summary>Windows' MachineGuid, or /etc/machine-id elsewhere; empty when neither can be read.</summary>
    private static string MachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? "";
            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        }
        catch { return ""; }
    }
}
