using System.Runtime.Versioning;
using Velopack;

namespace Ixralin.Overlay;

/// <summary>
/// Entry point. Velopack's VelopackApp.Build().Run() must run first in the process — it answers
/// Velopack's first-launch/install/update hook arguments (silent --install/--updated/--uninstall)
/// and then hands control back to the normal app startup.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Must stay the first call in Main; hook launches are answered here before any WPF object
        // exists.
        VelopackApp.Build().Run();
        // Built by hand after the hooks, so installer runs never open a window.
        App app = new();
        app.InitializeComponent();
        return app.Run();
    }
}
