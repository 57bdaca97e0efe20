// =============================================================================
// Diktiergeraet-Dienst - Host des Diktierdienstes
// -----------------------------------------------------------------------------
// Empfängt, autorisiert und formatiert Diktate vom Client. Unterstützt den
// lokalen Provider und den optionalen OpenAI-Provider. Der Dienst läuft
// entweder im persönlichen Betrieb oder im Serverbetrieb mit Kontoverwaltung.
// Mit "--backup" sichert er stattdessen die Kontodaten und beendet sich.
// =============================================================================

#if DIKTIER_SERVICE

using System.Collections.Concurrent;
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Net.Http.Headers;
using Diktiergeraet.Service;
using Diktiergeraet.Service.Accounts;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Console;

Console.OutputEncoding = Encoding.UTF8;

// ---- Sicherung der Kontodaten statt Dienststart. -----------------------------
if (args.Length != 0 && args[0] == AccountBackup.Argument)
{
    Environment.ExitCode = AccountBackup.Run(ServiceSettings.Load().DataDirectory, args.ElementAtOrDefault(1), Console.Out);
    return;
}

// =============================================================================
// Service-Host
// =============================================================================

var serviceBuilder = WebApplication.CreateBuilder(new WebApplicationOptions {
    Args = args,
    EnvironmentName = Environments.Production,
});
serviceBuilder.Logging.ClearProviders();
serviceBuilder.Logging.AddSimpleConsole(options => {
    options.SingleLine = true;
    options.TimestampFormat = "HH:mm:ss ";
});
// Kestrels Protokollzeilen (Verbindungen, Abbrüche) bleiben draußen.
serviceBuilder.Logging.AddFilter("Microsoft", LogLevel.Warning);
serviceBuilder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
serviceBuilder.Services.AddSingleton(_ => ServiceSettings.Load());
serviceBuilder.Services.AddSingleton(TimeProvider.System);
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Security.ISecretProtector>(_ =>
    OperatingSystem.IsWindows()
        ? new Diktiergeraet.Service.Security.DpapiProtector()
        : new Diktiergeraet.Service.Security.PassThroughProtector()
);
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Security.KeyVault>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Security.LocalClientToken>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Security.ServerCertificate>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Security.DeviceRegistry>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Security.PairingService>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Security.NonceCache>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Security.RequestLimiter>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Security.RequestAuthenticator>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Http.AccessGate>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Usage.AudioBudget>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Pipeline.PromptAssets>();
serviceBuilder.Services.AddSingleton(_ => Diktiergeraet.Service.Pipeline.OpenAiHttpClient.CreateDefault());
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Pipeline.IProviderFactory,
    Diktiergeraet.Service.Pipeline.ProviderFactory>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Http.StatusReporter>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Http.LoadGate>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Http.LatencyRecorder>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Http.PhaseBoard>();
serviceBuilder.Services.AddSingleton<AccountDatabase>();
serviceBuilder.Services.AddSingleton<RuntimeSettings>();
serviceBuilder.Services.AddSingleton<StarterGrants>();
serviceBuilder.Services.AddSingleton<IMailer>(services =>
    Mailers.Create(services.GetRequiredService<ServiceSettings>(), services.GetRequiredService<TimeProvider>()));
serviceBuilder.Services.AddSingleton<AccountService>();
serviceBuilder.Services.AddSingleton<SessionService>();
serviceBuilder.Services.AddSingleton<QuotaLedger>();
serviceBuilder.Services.AddSingleton<InviteService>();
serviceBuilder.Services.AddSingleton<Diktiergeraet.Service.Accounts.AdminService>();
// Die Formatier-Prompts kommen aus den PromptAssets.
serviceBuilder.Services.AddSingleton<Diktiergeraet.Core.Pipeline.PipelineOptions>(services => {
    var prompts = services.GetRequiredService<Diktiergeraet.Service.Pipeline.PromptAssets>();
    return new Diktiergeraet.Core.Pipeline.PipelineOptions {
        FormatPromptVersion = prompts.FormatPromptVersion,
        TranscriptionPrompt = prompts.TranscriptionPrompt,
        Keywords = prompts.Keywords,
    };
});
serviceBuilder.WebHost.ConfigureKestrel(options => {
    var settings = options.ApplicationServices.GetRequiredService<ServiceSettings>();
    var certificate = options.ApplicationServices.GetRequiredService<Diktiergeraet.Service.Security.ServerCertificate>().Certificate;
    var bind = settings.GetBindUri();
    options.AddServerHeader = false;
    options.Limits.MaxRequestBodySize = 301L * 1024 * 1024;
    options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
    if (settings.LanEnabled)
    {
        if (settings.IsServerMode)
        {
            throw new InvalidOperationException(
                "Im Serverbetrieb bindet der Dienst nur an 127.0.0.1. Bitte DICTATION_LAN_ENABLED entfernen.");
        }
        options.Listen(System.Net.IPAddress.Any, bind.Port, listen => listen.UseHttps(certificate));
    }
    else
    {
        var address = bind.Host == "localhost"
            ? System.Net.IPAddress.Loopback
            : System.Net.IPAddress.Parse(bind.Host);
        if (!System.Net.IPAddress.IsLoopback(address))
        {
            throw new InvalidOperationException(
                "Ohne DICTATION_LAN_ENABLED=true bindet der Dienst nur an 127.0.0.1. Bitte DICTATION_BIND_URL prüfen.");
        }
        options.Listen(address, bind.Port, listen => listen.UseHttps(certificate));
    }
});

var app = serviceBuilder.Build();
var settings = app.Services.GetRequiredService<ServiceSettings>();

// ---- Feste Ausprägung: personal oder server. ---------------------------------
if (settings.Mode is not ("personal" or "server"))
{
    throw new InvalidOperationException(
        "DICTATION_MODE muss personal oder server sein.");
}
var startup = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Diktiergeraet.Service");

// ---- Server-Ausprägung.
if (settings.IsServerMode)
{
    var trustedProxies = Diktiergeraet.Service.Http.ForwardedAddress.ParseTrusted(settings.TrustedProxies);
    app.Services.GetRequiredService<QuotaLedger>();
    if (!app.Services.GetRequiredService<IMailer>().IsAvailable)
    {
        startup.LogWarning("Kein Mailversand eingerichtet (DICTATION_SMTP_*): Registrieren und Anmelden antworten mit MAIL_UNAVAILABLE.");
    }
    if (settings.AdminToken.Length < Diktiergeraet.Service.Http.AccessGate.MinAdminTokenLength)
    {
        // Admin-Oberfläche ohne Token bleibt zu.
        startup.LogWarning("Kein DICTATION_ADMIN_TOKEN mit mindestens {Length} Zeichen gesetzt: Die Verwaltungsrouten sind abgeschaltet.", Diktiergeraet.Service.Http.AccessGate.MinAdminTokenLength);
    }
    app.Use(async (HttpContext context, RequestDelegate next) =>
    {
        // Die berichtete Herkunft nur nach dem Abgleich gegen die
        // konfigurierten vertrauenswürdigen Proxys übernehmen.
        Diktiergeraet.Service.Http.ForwardedAddress.Apply(context, trustedProxies);
        await next(context);
    });
}

// Im Personalbetrieb den lokalen Client-Token vorab erzeugen.
if (!settings.IsServerMode)
{
    _ = app.Services.GetRequiredService<Diktiergeraet.Service.Security.LocalClientToken>();
}

app.Use(async (HttpContext context, RequestDelegate next) =>
{
    try
    {
        await next(context);
    }
    catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status413PayloadTooLarge)
    {
        // Kerns Antwort auf ein zu großes Audio, nicht unsere 500er.
        context.Response.Clear();
        context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
        await Diktiergeraet.Service.Http.Api.Error(StatusCodes.Status413PayloadTooLarge,
            "PAYLOAD_TOO_LARGE", "Audiodatei überschreitet die Grenze.").ExecuteAsync(context);
    }
});

Diktiergeraet.Service.Http.Endpoints.Map(app);

var factory = app.Services.GetRequiredService<Diktiergeraet.Service.Pipeline.IProviderFactory>();
startup.LogInformation(
    "Diktierdienst {Version}: Betriebsart={ServiceMode}, Anbieter={Mode}, OpenAI-Schlüssel hinterlegt={Key}, Netzfreigabe={Lan}",
    Diktiergeraet.Service.Http.Endpoints.ServiceVersion,
    settings.Mode,
    factory.Mode,
    app.Services.GetRequiredService<Diktiergeraet.Service.Security.KeyVault>().IsConfigured,
    settings.LanEnabled
);
app.Run();
#endif
