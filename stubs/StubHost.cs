// Remplaçant local (essais seulement, jamais livré) : l'hôte commun des remplaçants de stubs/,
// un petit serveur ASP.NET Core sur 127.0.0.1, sur un port libre choisi par le système.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zenvorix.Stubs;

public sealed class StubHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    /// <summary>Adresse racine, par exemple « http://127.0.0.1:41234 ».</summary>
    public string Address { get; }

    private StubHost(WebApplication app, string address) => (_app, Address) = (app, address);

    /// <summary>Démarre un serveur avec les routes données ; en HTTPS quand un certificat est fourni.</summary>
    public static async Task<StubHost> StartAsync(Action<WebApplication> routes, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen =>
        {
            if (certificate is not null) listen.UseHttps(certificate);
        }));
        var app = builder.Build();
        routes(app);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StubHost(app, address);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
