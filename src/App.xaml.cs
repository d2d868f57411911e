/*
 * Builds the application's service container at startup and disposes it at exit. OnStartup reads
 * appsettings.json from the executable's folder and registers the configuration and console
 * logging. It then registers the validator, the fixer and the main window as singletons, and both
 * services get the DefaultConnection string. If that string is missing or empty, an error is shown
 * and shutdown starts before ServiceProvider is assigned.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Windows;
using TordeVik.DatabaseValidator.Services;

namespace TordeVik.DatabaseValidator;

public partial class App : Application
{
    /// <summary>
    /// Assigned once at the end of OnStartup and read statically by the window; it stays null when
    /// startup stops on a missing connection string.
    /// </summary>
    public static IServiceProvider? ServiceProvider { get; private set; }
    /// <summary>
    /// Kept statically so the window can look up other named connection strings after startup.
    /// </summary>
    public static IConfiguration? Configuration { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var services = new ServiceCollection();

        // Load configuration
        Configuration = new ConfigurationBuilder()
            .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .Build();

        services.AddSingleton(Configuration);

        // Logging
        services.AddLogging(builder =>
        {
            builder.AddConsole();
            // Only warnings and above are logged for categories starting with Microsoft or System,
            // so framework information messages stay out of the console.
            builder.AddFilter("Microsoft", LogLevel.Warning);
            builder.AddFilter("System", LogLevel.Warning);
        });

        // Get connection string
        var connectionString = Configuration.GetConnectionString("DefaultConnection");

        if (string.IsNullOrEmpty(connectionString))
        {
            MessageBox.Show(
                "No connection string found in appsettings.json.\n\n" +
                "Please check your configuration.",
                "Configuration Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Current.Shutdown();
            return;
        }

        // Validator Service
        services.AddSingleton(provider =>
        {
            var logger = provider.GetRequiredService<ILogger<TordeVikValidator>>();
            return new TordeVikValidator(connectionString, logger);
        });

        // Fixer Service
        services.AddSingleton(provider =>
        {
            var logger = provider.GetRequiredService<ILogger<DatabaseFixer>>();
            return new DatabaseFixer(connectionString, logger);
        });

        // Main Window
        services.AddSingleton<MainWindow>();

        ServiceProvider = services.BuildServiceProvider();

        var appLogger = ServiceProvider.GetRequiredService<ILogger<App>>();
        appLogger.LogInformation("Application started");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the provider also disposes the disposable singletons it created.
        if (ServiceProvider is IDisposable disposable)
            disposable.Dispose();

        base.OnExit(e);
    }
}
