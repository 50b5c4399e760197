// Remplaçant local (essais seulement) du service de comptes lu par CyrilioAccount, pour un seul compte :
// POST /api/account/login (jeton, ou les codes d'erreur que CyrilioAccount traduit),
// POST /api/account/logout, GET /api/account/me (l'e-mail d'un jeton connu, 401 sinon).
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Zenvorix.Stubs;

public sealed class AccountService : IAsyncDisposable
{
    /// <summary>Au-delà, le service refuse toute connexion (trop_de_tentatives).</summary>
    private const int MaxFailures = 5;

    private readonly ConcurrentDictionary<string, string> _sessions = new(); // jeton → e-mail
    private int _failures;
    private StubHost _host = null!;

    /// <summary>Adresse à donner à ZENVORIX_TEST_ACCOUNT_API.</summary>
    public string Api => _host.Address + "/api";

    private sealed record Login(string? Email, string? Password, string? Machine);

    /// <summary>Le compte connu ; <paramref name="confirmed"/> faux : adresse pas encore confirmée.</summary>
    public static async Task<AccountService> StartAsync(string email, string password, bool confirmed = true)
    {
        var service = new AccountService();
        service._host = await StubHost.StartAsync(app =>
        {
            app.MapPost("/api/account/login", (Login login) =>
            {
                if (login.Email is not { } given || !given.Contains('@'))
                    return Error(StatusCodes.Status400BadRequest, "email_invalide");
                if (Volatile.Read(ref service._failures) >= MaxFailures)
                    return Error(StatusCodes.Status429TooManyRequests, "trop_de_tentatives");
                if (!string.Equals(given, email, StringComparison.OrdinalIgnoreCase) || login.Password != password)
                {
                    Interlocked.Increment(ref service._failures);
                    return Error(StatusCodes.Status401Unauthorized, "identifiants_incorrects");
                }
                if (!confirmed) return Error(StatusCodes.Status403Forbidden, "email_non_confirme");
                var token = Guid.NewGuid().ToString("N");
                service._sessions[token] = email;
                return Results.Json(new { token, email });
            });
            app.MapPost("/api/account/logout", (HttpRequest request) =>
            {
                service._sessions.TryRemove(Bearer(request), out _);
                return Results.NoContent();
            });
            app.MapGet("/api/account/me", (HttpRequest request) =>
                service._sessions.TryGetValue(Bearer(request), out var known)
                    ? Results.Json(new { email = known })
                    : Results.Unauthorized());
        });
        return service;
    }

    private static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

    private static string Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") ? header[7..] : "";

    public ValueTask DisposeAsync() => _host.DisposeAsync();
}
