// Remplaçant local (essais seulement) du service qui reçoit les signalements et idées de BugReport :
// POST /api/report garde chaque envoi tel quel, pour qu'un essai lise ce qui est arrivé.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Zenvorix.Stubs;

public sealed class ReportReceiver : IAsyncDisposable
{
    private StubHost _host = null!;

    /// <summary>Adresse à donner à ZENVORIX_TEST_REPORT_API.</summary>
    public string Api => _host.Address + "/api";

    /// <summary>Les envois reçus, dans l'ordre d'arrivée.</summary>
    public ConcurrentQueue<JsonElement> Received { get; } = new();

    public static async Task<ReportReceiver> StartAsync()
    {
        var receiver = new ReportReceiver();
        receiver._host = await StubHost.StartAsync(app => app.MapPost("/api/report", (JsonElement report) =>
        {
            receiver.Received.Enqueue(report);
            return Results.NoContent();
        }));
        return receiver;
    }

    public ValueTask DisposeAsync() => _host.DisposeAsync();
}
