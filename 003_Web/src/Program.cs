/*
 * Starts the web side of AudioLogger. It configures Serilog and reads command-line overrides for
 * the shared file paths and the two ports. It then registers the core services as singletons next
 * to the two hosted services, and sets up JWT bearer authentication with a key that exists for
 * this process only. After building the app it orders the middleware, starts CleanupService and
 * blocks in app.Run, which is also when the hosted services start the WebSocket server and the
 * file watchers.
 */
using AudioLogger.Core.Services;
using AudioLogger.Web.Services;
using Serilog;

class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Configuration de Serilog pour le service
        Serilog.Log.Logger = new Serilog.LoggerConfiguration()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File("logs/web.log",
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 31,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1073741824,
                rollOnFileSizeLimit: true)
            .CreateLogger();

        // With no arguments, UseSerilog gives the host the static logger configured above, so
        // framework logs go to the same console and files. The files roll daily or at 1 GiB
        // (1073741824 bytes), and 31 of them are kept.
        builder.Host.UseSerilog();

        // Éléments partagés avec AudioLogger.Core
        string? usersFilePath = null;
        string? configFilePath = null;
        string? statusFilePath = null;
        string? commandsFilePath = null;
        int webPort = 5000;
        int wsPort = 8080;

        // The loop stops one short of the end so that args[i + 1] always exists. A flag given last
        // without a value is ignored, and a repeated flag keeps its last value. For "--web-port
        // 9000" the port becomes 9000, while a non-numeric value leaves the default in place.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--users-file")
            {
                usersFilePath = args[i + 1];
                Serilog.Log.Information("Utilisation du fichier utilisateurs personnalisé : {FilePath}", usersFilePath);
            }
            else if (args[i] == "--config-file")
            {
                configFilePath = args[i + 1];
                Serilog.Log.Information("Utilisation du fichier de configuration personnalisé : {FilePath}", configFilePath);
            }
            else if (args[i] == "--status-file")
            {
                statusFilePath = args[i + 1];
                Serilog.Log.Information("Utilisation du fichier de statut personnalisé : {FilePath}", statusFilePath);
                // This is set during parsing, before any hosted service starts, so
                // StatusWatcherService gets this path when it asks StatusSyncService for the file.
                StatusSyncService.SetStatusFilePath(statusFilePath);
            }
            else if (args[i] == "--commands-file")
            {
                commandsFilePath = args[i + 1];
                Serilog.Log.Information("Utilisation du fichier de commandes personnalisé : {FilePath}", commandsFilePath);
                CommandQueueService.SetCommandsFilePath(commandsFilePath);
            }
            else if (args[i] == "--web-port")
            {
                if (int.TryParse(args[i + 1], out var port))
                {
                    webPort = port;
                    Serilog.Log.Information("Port Web personnalisé : {Port}", webPort);
                }
            }
            else if (args[i] == "--ws-port")
            {
                if (int.TryParse(args[i + 1], out var port))
                {
                    wsPort = port;
                    Serilog.Log.Information("Port WebSocket personnalisé : {Port}", wsPort);
                }
            }
        }

        // Ajouter les services
        builder.Services.AddSingleton(sp => new ConfigurationService(configFilePath ?? "config.json"));
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<AudioRecordingService>();
        builder.Services.AddSingleton<CleanupService>();
        // The factories run when a service is first resolved, after parsing, so they see the final
        // values. usersFilePath stays null when --users-file is absent and is passed to
        // UserService as it is.
        builder.Services.AddSingleton(sp => new UserService(usersFilePath));
        // WebSocket clients connect to this separate Fleck server on wsPort, 8080 unless --ws-port
        // says otherwise, not to the Kestrel port.
        builder.Services.AddSingleton(sp => new WebSocketService($"ws://0.0.0.0:{wsPort}"));
        // Hosted services start in registration order, so the WebSocket server is running before
        // the status watcher is set up.
        builder.Services.AddHostedService<WebSocketHostedService>();
        builder.Services.AddHostedService<StatusWatcherService>();

        // Ajouter les services Web
        builder.Services.AddControllers();
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        // Configurer CORS pour permettre les appels depuis l'interface Web
        builder.Services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                policy.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader();
            });
        });

        // Configurer JWT
        // Clé de signature tirée au hasard à chaque démarrage, jamais écrite dans le code ;
        // AuthController signe avec la même clé, lue dans la configuration
        var jwtKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64));
        // This source is added after the default ones, so its Jwt:Key wins over any value from
        // appsettings or the environment.
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?> { ["Jwt:Key"] = jwtKey });
        builder.Services.AddAuthentication("Bearer")
            .AddJwtBearer(options =>
            {
                // The issuer and audience must equal the literals in AuthController.GenerateToken.
                options.TokenValidationParameters = new Microsoft.IdentityModel.Tokens.TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidIssuer = "AudioLogger",
                    ValidAudience = "AudioLoggerClient",
                    IssuerSigningKey = new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(
                        System.Text.Encoding.UTF8.GetBytes(jwtKey))
                };
                // HTML5 Audio ne peut pas envoyer d'en-tête : le lecteur passe son jeton dans l'URL de l'enregistrement
                options.Events = new Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerEvents
                {
                    OnMessageReceived = context =>
                    {
                        // The query string is read only for recording paths. When access_token is
                        // absent the token stays empty and the handler falls back to the
                        // Authorization header. On other paths the query parameter has no effect.
                        if (context.Request.Path.StartsWithSegments("/api/recordings"))
                            context.Token = context.Request.Query["access_token"];
                        return Task.CompletedTask;
                    }
                };
            });

        // Configurer Kestrel pour écouter sur le port web
        builder.WebHost.ConfigureKestrel(serverOptions =>
        {
            // ListenAnyIP binds all addresses on webPort. The lambda runs when Kestrel reads its
            // options, after parsing has set the port.
            serverOptions.ListenAnyIP(webPort);
            Serilog.Log.Information("Serveur Web configuré pour écouter sur le port {Port}", webPort);
        });

        var app = builder.Build();

        // Configurer le middleware HTTP
        app.UseSwagger();
        app.UseSwaggerUI();
        app.UseCors();
        app.UseStaticFiles();
        // Authentication has to run before authorization so that [Authorize] sees the user built
        // from the token.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        // Any path not matched by a static file or a controller returns index.html, so client-side
        // routes of the web interface load the page.
        app.MapFallbackToFile("index.html");

        // Resolved from the built container, so this is the same singleton whose CleanupCompleted
        // event WebSocketHostedService subscribes to.
        var cleanupService = app.Services.GetRequiredService<CleanupService>();
        cleanupService.Start();

        Serilog.Log.Information("AudioLogger Web Server démarré");

        app.Run();
    }
}
