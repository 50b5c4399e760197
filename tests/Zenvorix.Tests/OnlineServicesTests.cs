using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Zenvorix.Services;
using Zenvorix.Stubs;

namespace Zenvorix.Tests;

/// <summary>Certificat du remplaçant HTTPS : créé ici, approuvé (magasin Root de l'utilisateur) le
/// temps des essais de la classe seulement.</summary>
public sealed class TrustedCertificate : IDisposable
{
    public X509Certificate2 Certificate { get; }

    public TrustedCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1));
        Certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
        store.Add(X509CertificateLoader.LoadCertificate(Certificate.RawData));
    }

    public void Dispose()
    {
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
        store.Remove(X509CertificateLoader.LoadCertificate(Certificate.RawData));
        Certificate.Dispose();
    }
}

public class SelfUpdateTests(TrustedCertificate trusted) : IClassFixture<TrustedCertificate>, IDisposable
{
    private readonly string _installer = Path.Combine(TestEnvironment.DataRoot, "Zenvorix-Setup.exe");
    private readonly string _proof = Path.Combine(TestEnvironment.DataRoot, "installation.txt");

    private static string Newer => $"{Version.Parse(SelfUpdate.CurrentVersion).Major + 1}.0.0";

    private async Task<UpdateFeed> FeedAsync(string version)
    {
        File.WriteAllBytes(_installer, RandomNumberGenerator.GetBytes(300_000));
        var feed = await UpdateFeed.StartAsync(_installer, version, trusted.Certificate);
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_UPDATE_API", feed.Api);
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_NO_INSTALL", _proof);
        return feed;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_UPDATE_API", null);
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_NO_INSTALL", null);
    }

    [Fact]
    public async Task A_newer_version_is_downloaded_checked_and_installed()
    {
        await using var feed = await FeedAsync(Newer);

        var release = await SelfUpdate.CheckAsync();

        Assert.Equal(Newer, release?.Version);
        Assert.Equal(File.ReadAllBytes(_installer), File.ReadAllBytes(release!.File));
        Assert.True(SelfUpdate.Install(relaunch: false));
        Assert.Contains("installateur prêt et vérifié", File.ReadAllText(_proof));
        Assert.Null(SelfUpdate.Ready);
    }

    [Theory]
    [InlineData(false)] // même version que celle installée : rien à proposer
    [InlineData(true)]  // fichier changé sur le serveur après l'annonce de son empreinte
    public async Task Refused_offers_leave_nothing_to_install(bool tampered)
    {
        await using var feed = await FeedAsync(tampered ? Newer : SelfUpdate.CurrentVersion);
        if (tampered) File.WriteAllBytes(_installer, RandomNumberGenerator.GetBytes(1000));

        Assert.Null(await SelfUpdate.CheckAsync());
        Assert.Null(SelfUpdate.Ready);
        var folder = Path.Combine(AppContext.BaseDirectory, "update");
        Assert.False(Directory.Exists(folder) && Directory.EnumerateFiles(folder).Any());
    }

    [Fact]
    public async Task A_startup_update_is_not_retried_right_away()
    {
        await using var feed = await FeedAsync(Newer);

        Assert.True(await SelfUpdate.UpdateAtStartupAsync((_, _) => { }));
        Assert.False(await SelfUpdate.UpdateAtStartupAsync((_, _) => { }));
    }
}

public class CyrilioAccountTests : IAsyncLifetime
{
    private AccountService _service = null!;

    public async Task InitializeAsync()
    {
        _service = await AccountService.StartAsync("lea@example.org", "bon-mot-de-passe");
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_ACCOUNT_API", _service.Api);
        // Le compte reste en mémoire, comme le code le prévoit pour les essais.
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_ACCOUNT", "none");
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_ACCOUNT_API", null);
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_ACCOUNT", null);
        await _service.DisposeAsync();
    }

    [Fact]
    public async Task Signing_in_keeps_the_address_the_server_returns()
    {
        Assert.Null(await CyrilioAccount.LoginAsync(" LEA@example.org ", "bon-mot-de-passe"));

        Assert.True(CyrilioAccount.IsSignedIn);
        Assert.Equal("lea@example.org", CyrilioAccount.Email);
        await CyrilioAccount.LogoutAsync();
        Assert.False(CyrilioAccount.IsSignedIn);
    }

    [Theory]
    [InlineData("lea@example.org", "mauvais", "Adresse e-mail ou mot de passe incorrect.")]
    [InlineData("lea.example.org", "bon-mot-de-passe", "Cette adresse e-mail n'est pas valide.")]
    public async Task A_refused_sign_in_leaves_the_user_signed_out(string email, string password, string message)
    {
        Assert.Equal(message, await CyrilioAccount.LoginAsync(email, password));
        Assert.False(CyrilioAccount.IsSignedIn);
    }
}

public class BugReportTests : IDisposable
{
    public void Dispose() => Environment.SetEnvironmentVariable("ZENVORIX_TEST_REPORT_API", null);

    [Fact]
    public async Task Reports_arrive_with_the_log_only_when_attached()
    {
        await using var receiver = await ReportReceiver.StartAsync();
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_REPORT_API", receiver.Api);
        AppLog.Info("Trace du signalement");
        var log = BugReport.ReadLog();
        Assert.Contains("Trace du signalement", log);

        Assert.Null(await BugReport.SendAsync("Plantage au nettoyage", "lea@example.org", log, idea: false));
        Assert.Null(await BugReport.SendAsync("Un thème sombre", "", null, idea: true));

        var sent = receiver.Received.ToArray();
        Assert.Equal(["contact", "idea", "log", "message", "version", "windows"],
            sent[0].EnumerateObject().Select(p => p.Name).Order());
        Assert.Equal(log, sent[0].GetProperty("log").GetString());
        Assert.Equal(SelfUpdate.CurrentVersion, sent[0].GetProperty("version").GetString());
        Assert.False(sent[0].GetProperty("idea").GetBoolean());
        Assert.Equal(JsonValueKind.Null, sent[1].GetProperty("log").ValueKind);
        Assert.True(sent[1].GetProperty("idea").GetBoolean());
    }

    [Fact]
    public async Task An_unreachable_receiver_gives_a_message()
    {
        var receiver = await ReportReceiver.StartAsync();
        Environment.SetEnvironmentVariable("ZENVORIX_TEST_REPORT_API", receiver.Api);
        await receiver.DisposeAsync();

        Assert.Equal("Impossible de joindre vendor.example. Vérifiez votre connexion Internet.",
            await BugReport.SendAsync("Plantage", "", null, idea: false));
    }
}
