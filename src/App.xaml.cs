using System.Windows;
using SolvaLio.Services;
using Velopack;

namespace SolvaLio;

public partial class App : Application
{
    /// <summary>
    /// Velopack's hooks run first (they may exit or restart); the data migration runs before the
    /// main window loads the settings and before the browsers create their profiles.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        VelopackApp.Build().Run();
        // On a new profile nothing has created the data folder yet, and the migration marker is written there.
        AppPaths.EnsureAll();
        var migracao = new DataMigrationService();
        migracao.RunFirstStartMigration();
        migracao.ImportBundledData();
        var app = new App();
        app.InitializeComponent();
        app.Run(new MainWindow());
    }
}
