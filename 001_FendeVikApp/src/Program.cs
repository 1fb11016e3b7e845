using System;
using Velopack;

namespace FendeVik.App;

// Uygulamanın giriş noktası: önce Velopack kancalarını çalıştırır, ardından
// uygulamayı kurup başlatır.
public static class Program
{
    // Kaldırma öncesinde otomatik başlatma kaydı silinir.
    [STAThread]
    public static void Main()
    {
        // Velopack has to run first, because during install, update and uninstall hooks it may
        // handle the event and exit before any window is created.
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => AutoStart.Unregister())
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
