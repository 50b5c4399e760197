// Remplaçant local (essais seulement) du service de mise à jour lu par SelfUpdate :
// GET /api/update?app=&platform=&version= répond { update, latest { version, url, sha256, notes } },
// calculé à partir de l'installateur donné (empreinte prise au démarrage) et de la version demandée ;
// l'installateur est servi en HTTPS sur 127.0.0.1 avec le certificat fourni par l'essai.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Zenvorix.Stubs;

public sealed class UpdateFeed : IAsyncDisposable
{
    private StubHost _host = null!;

    /// <summary>Adresse à donner à ZENVORIX_TEST_UPDATE_API.</summary>
    public string Api => _host.Address + "/api";

    /// <summary>Annonce <paramref name="installer"/> comme la version <paramref name="version"/>.</summary>
    public static async Task<UpdateFeed> StartAsync(string installer, string version, X509Certificate2 certificate)
    {
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(installer)));
        var feed = new UpdateFeed();
        feed._host = await StubHost.StartAsync(app =>
        {
            app.MapGet("/api/update", (HttpRequest request) =>
            {
                // Plus récente que la version demandée : mise à jour proposée.
                bool update = Version.TryParse(request.Query["version"], out var asked) && asked < Version.Parse(version);
                return Results.Json(new
                {
                    update,
                    latest = new
                    {
                        version,
                        url = $"{request.Scheme}://{request.Host}/download/{Path.GetFileName(installer)}",
                        sha256,
                        notes = $"Version {version} (remplaçant local)."
                    }
                });
            });
            app.MapGet("/download/{name}", () => Results.Bytes(File.ReadAllBytes(installer), "application/octet-stream"));
        }, certificate);
        return feed;
    }

    public ValueTask DisposeAsync() => _host.DisposeAsync();
}
