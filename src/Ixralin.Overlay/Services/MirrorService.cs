using System.IO;

namespace Ixralin.Overlay.Services;

/// <summary>Keeps a second copy of each imported session file in the configured mirror folder.</summary>
internal static class MirrorService
{
    /// <summary>Copies the file into the folder (created when absent) under its own name.</summary>
    public static void Mirror(string path, string mirrorFolder)
    {
        Directory.CreateDirectory(mirrorFolder);
        File.Copy(path, Path.Combine(mirrorFolder, Path.GetFileName(path)), overwrite: true);
    }
}
