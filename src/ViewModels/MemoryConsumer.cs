/*
 * Immutable display row pairing a name and preformatted memory text with a numeric share.
 */
namespace Zenvorix.ViewModels;

public sealed class MemoryConsumer
{
    public MemoryConsumer(string name, string memory, double share)
    {
        Name = name;
        Memory = memory;
        Share = share;
    }

    public string Name { get; }
    public string Memory { get; }
    public double Share { get; }
}
