using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage.Streams;

namespace Zenvorix.Services;

/// <summary>
/// The user's Cyrilio account, used to tell two computers apart (a "machine" per sign-in).
/// </summary>
/// <remarks>
/// The password is never stored — only the session token is. It is kept in
/// <see cref="LocalData.Root"/> encrypted with the Windows data-protection API : the file is useless if it
/// is copied to another user's profile or another computer.
/// </remarks>
public static class CyrilioAccount
{
    /// <summary>Adresse du service de comptes ; <c>ZENVORIX_TEST_ACCOUNT_API</c> la remplace pour les essais.</summary>
    private static string Api => Environment.GetEnvironmentVariable("ZENVORIX_TEST_ACCOUNT_API") is { Length: > 0 } test
        ? test
        : "https://cyrilio.example/api";
    public const string AccountPage = "https://cyrilio.example/compte/";
    public const string RegisterPage = AccountPage + "#inscription";
    public const string ForgotPage = AccountPage + "#oubli";

    private static readonly string FilePath = Path.Combine(LocalData.Root, "account.dat");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static Saved? _state;
    private static bool _loaded;

    /// <summary>Raised when the saved account changes (not necessarily on the UI thread).</summary>
    public static event EventHandler? Changed;

    /// <summary>True when an account is stored and (about to be) checked.</summary>
    public static bool IsSignedIn => _state is not null;

    /// <summary>The account e-mail, for display.</summary>
    public static string? Email => _state?.Email;

    /// <summary>Loads the stored session once at startup.</summary>
    public static async Task LoadAsync()
    {
        // Startup can call this more than once; only the first call reads the file, so later calls
        // never overwrite a session set since.
        if (_loaded) return;
        _loaded = true;

        // Automated tests vary the account through the environment variable instead, so no real
        // credential ever has to be typed in a session.
        string? overridden = Environment.GetEnvironmentVariable("ZENVORIX_TEST_ACCOUNT");
        if (!string.IsNullOrEmpty(overridden))
        {
            // The value "none" starts the session signed out; any other value becomes a test
            // session whose e-mail is that value.
            _state = overridden == "none" ? null : new Saved("test", overridden);
            return;
        }

        try
        {
            if (File.Exists(FilePath))
            {
                byte[] encrypted = await File.ReadAllBytesAsync(FilePath);
                IBuffer buffer = CryptographicBuffer.CreateFromByteArray(encrypted);
                // The provider built without a descriptor can only unprotect, and it reads the
                // protection descriptor from the blob itself.
                var decrypted = await new DataProtectionProvider().UnprotectAsync(buffer);
                CryptographicBuffer.CopyToByteArray(decrypted, out byte[] json);
                Saved? saved = JsonSerializer.Deserialize<Saved>(json);
                // A saved record with an empty token counts as signed out, just as a missing file
                // does.
                _state = saved?.Token is { Length: > 0 } ? saved : null;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                   or System.Runtime.InteropServices.COMException)
        {
            AppLog.Error("Lecture du compte Cyrilio", ex);
            _state = null;
        }
    }

    private static async Task SetAsync(Saved? next)
    {
        _state = next;
        // Under the test variable the state lives only in memory, so no file is written or
        // deleted.
        if (Environment.GetEnvironmentVariable("ZENVORIX_TEST_ACCOUNT") is { Length: > 0 })
        {
            Changed?.Invoke(null, EventArgs.Empty);
            return;
        }
        try
        {
            if (next is null)
            {
                File.Delete(FilePath);
            }
            else
            {
                Directory.CreateDirectory(LocalData.Root);
                byte[] json = JsonSerializer.SerializeToUtf8Bytes(next);
                // "LOCAL=user" binds the blob to this Windows user, so another profile or computer
                // cannot unprotect it.
                var protector = new DataProtectionProvider("LOCAL=user"); // tied to this Windows account
                IBuffer encrypted = await protector.ProtectAsync(CryptographicBuffer.CreateFromByteArray(json));
                CryptographicBuffer.CopyToByteArray(encrypted, out byte[] bytes);
                await File.WriteAllBytesAsync(FilePath, bytes);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or System.Runtime.InteropServices.COMException)
        {
            AppLog.Error("Enregistrement du compte Cyrilio", ex);
        }
        // Listeners are told even when saving failed, because the in-memory state has already
        // changed.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    private static async Task<(HttpStatusCode status, Answer answer)> CallAsync(HttpMethod method, string route, object? body)
    {
        using var request = new HttpRequestMessage(method, Api + "/" + route);
        if (body is not null) request.Content = JsonContent.Create(body);
        // The token is added whenever a session exists, including on the logout call, so the
        // server knows which session to end.
        if (_state is { } saved) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", saved.Token);

        using HttpResponseMessage response = await Http.SendAsync(request);
        Answer answer;
        // A body that is empty or not JSON becomes an empty Answer, so callers decide from the
        // status code and null fields.
        try { answer = await response.Content.ReadFromJsonAsync<Answer>() ?? new Answer(); }
        catch (System.Text.Json.JsonException) { answer = new Answer(); }
        return (response.StatusCode, answer);
    }

    /// <summary>Signs in with an existing account. Returns null on success, else a ready-to-show French message.</summary>
    public static async Task<string?> LoginAsync(string email, string password)
    {
        email = email.Trim();
        if (email.Length == 0 || password.Length == 0) return "Indiquez votre adresse e-mail et votre mot de passe.";
        try
        {
            // Clearing the state before the call also means a failed sign-in leaves the user
            // signed out, without the file being deleted.
            _state = null; // so the request doesn't carry a stale token
            (HttpStatusCode status, Answer answer) = await CallAsync(HttpMethod.Post, "account/login",
                new { email, password, machine = "Zenvorix · " + Environment.MachineName });

            // A 200 answer without a token is still a failure; the error code picks the message,
            // and an unknown or missing code gets the generic one.
            if (status != HttpStatusCode.OK || answer.Token is null)
                return answer.Error switch
                {
                    "identifiants_incorrects" => "Adresse e-mail ou mot de passe incorrect.",
                    "email_non_confirme" => "Votre adresse n'est pas encore confirmée : l'e-mail de confirmation vient de vous être renvoyé.",
                    "trop_de_tentatives" => "Trop de tentatives. Réessayez dans quelques minutes.",
                    "email_invalide" => "Cette adresse e-mail n'est pas valide.",
                    _ => "Connexion impossible. Réessayez dans un instant.",
                };

            // The e-mail the server returns wins over the typed one, which is only the fallback.
            await SetAsync(new Saved(answer.Token, answer.Email ?? email));
            AppLog.Info("Connexion au compte Cyrilio.");
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Impossible de joindre cyrilio.example. Vérifiez votre connexion Internet.";
        }
    }

    public static async Task LogoutAsync()
    {
        if (_state is not null && Environment.GetEnvironmentVariable("ZENVORIX_TEST_ACCOUNT") is not { Length: > 0 })
        {
            // Server logout is best effort; the local session is cleared in every case.
            try { await CallAsync(HttpMethod.Post, "account/logout", new { }); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { /* best effort */ }
        }
        await SetAsync(null);
    }

    /// <summary>
    /// Reflects a token the server revoked elsewhere (sign-out on another computer) without wiping
    /// anything on the server — that session already ended.
    /// </summary>
    public static void ForgetLocally()
    {
        // The file is left on disk here, so the cleared session only lasts until the next
        // LoadAsync at startup.
        _state = null;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Re-checks the token and refreshes the displayed e-mail. Only an explicit 401 signs out.</summary>
    public static async Task RefreshAsync()
    {
        if (_state is null || Environment.GetEnvironmentVariable("ZENVORIX_TEST_ACCOUNT") is { Length: > 0 }) return;
        try
        {
            (HttpStatusCode status, Answer answer) = await CallAsync(HttpMethod.Get, "account/me", null);
            // Only 401 ends the session; other statuses and network errors keep it, so being
            // offline never signs the user out.
            if (status == HttpStatusCode.Unauthorized)
            {
                await SetAsync(null);
            }
            else if (status == HttpStatusCode.OK &&
                     answer.Email is { Length: > 0 } email &&
                     email != _state?.Email &&
                     _state is { } saved)
            {
                // The e-mail is saved only when it really changed, which avoids a rewrite and a
                // Changed event on every check.
                await SetAsync(saved with { Email = email });
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { /* offline */ }
    }

    /// <summary>
    /// Keeps the account fresh while Zenvorix runs : verifies it shortly after startup, then every six
    /// hours — so a changed e-mail, or a session signed out from another computer,
    /// shows up without the user having to reopen Zenvorix.
    /// </summary>
    public static void StartChecks()
    {
        // The loop never ends and nothing awaits it, so calling this twice runs two check loops.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(10)); // let the window come up first
            while (true)
            {
                await RefreshAsync();
                await Task.Delay(TimeSpan.FromHours(6));
            }
        });
    }

    private sealed record Saved(
        [property: JsonPropertyName("token")] string Token,
        [property: JsonPropertyName("email")] string Email);

    private sealed class Answer
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
    }
}
