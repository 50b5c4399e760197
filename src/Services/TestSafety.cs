using System.Collections.Concurrent;

namespace Zenvorix.Services;

/// <summary>
/// Verrou des tests d'interface (ZENVORIX_MONKEY=1 ou 2) : toute action destructive
/// appelle <see cref="Guard"/> avant d'agir ; sous verrou, elle est notée puis refusée.
/// </summary>
public static class TestSafety
{
    /// <summary>Vrai pendant un test « singe » ou de fuites.</summary>
    public static bool Active { get; } =
        Environment.GetEnvironmentVariable("ZENVORIX_MONKEY") is "1" or "2";

    /// <summary>Actions refusées par le verrou, dans l'ordre où elles sont arrivées.</summary>
    public static ConcurrentQueue<string> Blocked { get; } = new();

    /// <summary>Sous verrou, note l'action et lève <see cref="TestSafetyException"/> ; sinon, ne fait rien.</summary>
    public static void Guard(string action)
    {
        if (!Active) return;
        Blocked.Enqueue(action);
        throw new TestSafetyException(action);
    }
}

/// <summary>Action destructive arrêtée par le verrou des tests.</summary>
public sealed class TestSafetyException(string action)
    : Exception($"Action bloquée par le verrou de test : {action}")
{
    public string Action { get; } = action;
}
