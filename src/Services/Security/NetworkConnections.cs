/*
 * Builds a per-process picture of network activity from the Windows extended TCP and UDP tables,
 * for both IPv4 and IPv6. TcpRows and UdpRows fetch each raw table through Read, which sizes and
 * retries the buffer, then walk the bytes as row structs. GetActivity sorts each row's remote
 * endpoint into internet or local peers, and its listening ports, under the owning PID. It then
 * adds names from one process snapshot, image paths, and a signature state cached in a shared
 * dictionary keyed by path and last write time.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace Zenvorix.Services.Security;

/// <summary>
/// Qui communique sur le réseau : les tables TCP et UDP de Windows avec le processus
/// propriétaire de chaque connexion (GetExtendedTcpTable / GetExtendedUdpTable), regroupées par
/// programme, avec la signature de son fichier.
/// </summary>
public static unsafe partial class NetworkConnections
{
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;
    /// <summary>
    /// The table class selects which row layout the API writes, so these values must agree with the
    /// row structs below.
    /// </summary>
    private const int TCP_TABLE_OWNER_PID_ALL = 5;
    private const int UDP_TABLE_OWNER_PID = 1;
    /// <summary>
    /// Read keeps retrying only while the API returns this code.
    /// </summary>
    private const uint ERROR_INSUFFICIENT_BUFFER = 122;

    /// <summary>
    /// Rows in the closed or time-wait states are not counted as live exchanges; listen rows go to
    /// the listening ports instead.
    /// </summary>
    private const uint MIB_TCP_STATE_CLOSED = 1;
    private const uint MIB_TCP_STATE_LISTEN = 2;
    private const uint MIB_TCP_STATE_TIME_WAIT = 11;

    // Ports attribués à la volée aux connexions sortantes : un port UDP de cette plage n'est pas
    // une écoute mais l'autre bout d'un échange lancé par le programme.
    private const int FirstDynamicPort = 49152;

    /// <summary>
    /// La liste est relue toutes les 3 secondes : la signature d'un fichier n'est vérifiée qu'une
    /// fois tant que le fichier ne change pas.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Written, SignatureState State)> Signatures =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Une entrée par processus qui a des correspondants ou qui écoute, les plus bavards d'abord.</summary>
    public static IReadOnlyList<ProcessNetworkActivity> GetActivity()
    {
        // HashSet removes duplicate peer strings across rows, and SortedSet keeps ports unique and
        // ascending.
        var byPid = new Dictionary<int, (HashSet<string> Internet, HashSet<string> Local, SortedSet<int> Listening)>();

        (HashSet<string> Internet, HashSet<string> Local, SortedSet<int> Listening) SetsFor(int pid)
        {
            // Entries are created lazily, so a PID appears only once a row has passed the filters
            // below.
            if (!byPid.TryGetValue(pid, out var sets))
            {
                byPid[pid] = sets = (new HashSet<string>(), new HashSet<string>(), new SortedSet<int>());
            }

            return sets;
        }

        // Only non-listening rows are checked for a remote address; an unspecified remote, as in a
        // half-open row, is skipped.
        foreach (var (pid, state, local, remote) in TcpRows())
        {
            if (state == MIB_TCP_STATE_LISTEN)
            {
                // Une écoute limitée à la machine elle-même n'est pas joignable depuis le réseau.
                if (!IPAddress.IsLoopback(local.Address))
                {
                    SetsFor(pid).Listening.Add(local.Port);
                }
            }
            else if (state is not (MIB_TCP_STATE_CLOSED or MIB_TCP_STATE_TIME_WAIT)
                     && !IPAddress.IsLoopback(remote.Address)
                     && !remote.Address.Equals(IPAddress.Any) && !remote.Address.Equals(IPAddress.IPv6Any))
            {
                // The key is "address:port", so the same host reached on two ports counts as two
                // peers.
                var sets = SetsFor(pid);
                (NavigationChecker.IsLocalAddress(remote.Address) ? sets.Local : sets.Internet).Add(remote.ToString());
            }
        }

        foreach (var (pid, local) in UdpRows())
        {
            // UDP rows have no remote side, so only the local port is judged: 5353 is kept as
            // listening, 50123 is dropped as an ephemeral reply port, and 0 is never kept.
            if (!IPAddress.IsLoopback(local.Address) && local.Port is > 0 and < FirstDynamicPort)
            {
                SetsFor(pid).Listening.Add(local.Port);
            }
        }

        // Les noms viennent d'un seul instantané des processus plutôt que d'une requête par PID.
        var names = new Dictionary<int, string>();
        // A PID missing from this snapshot falls back to its image file name, or else to a
        // numbered label.
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                names[process.Id] = process.ProcessName;
            }
        }

        // PID 0 is always dropped from the result.
        return byPid
            .Where(p => p.Key != 0 && (p.Value.Internet.Count > 0 || p.Value.Local.Count > 0 || p.Value.Listening.Count > 0))
            .Select(p =>
            {
                // The path can be null, and a null path yields SignatureState.Missing without any
                // verification.
                var path = ProcessInfoResolver.GetImagePath(p.Key);
                return new ProcessNetworkActivity(
                    names.TryGetValue(p.Key, out var name) ? name : path is not null ? Path.GetFileNameWithoutExtension(path) : Loc.F($"Processus {p.Key}"),
                    p.Key,
                    path,
                    // Sans chemin lisible (System, Registry…), il n'y a pas de fichier à vérifier.
                    path is null ? SignatureState.Missing : Signature(path),
                    p.Value.Internet.ToList(),
                    p.Value.Local.ToList(),
                    p.Value.Listening.ToList());
            })
            .OrderByDescending(a => a.InternetPeers.Count)
            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A cached state is reused only while the file's last write time is unchanged.
    /// </summary>
    private static SignatureState Signature(string path)
    {
        DateTime written;
        try
        {
            // If the write time cannot be read, the file is verified but not cached, so the next
            // call verifies it again.
            written = File.GetLastWriteTimeUtc(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return SignatureVerifier.Verify(path).State;
        }

        if (Signatures.TryGetValue(path, out var known) && known.Written == written)
        {
            return known.State;
        }

        var state = SignatureVerifier.Verify(path).State;
        // Overwrites any older entry for the same path once the file has changed.
        Signatures[path] = (written, state);
        return state;
    }

    private static List<(int Pid, uint State, IPEndPoint Local, IPEndPoint Remote)> TcpRows()
    {
        var rows = new List<(int, uint, IPEndPoint, IPEndPoint)>();

        // The order flag is false, so rows arrive unsorted; sorting happens later in GetActivity.
        var table = Read((buffer, size) => GetExtendedTcpTable(buffer, size, false, AF_INET, TCP_TABLE_OWNER_PID_ALL, 0));
        fixed (byte* start = table)
        {
            // The buffer starts with a 4-byte row count followed directly by the rows, and an
            // empty buffer from Read gives zero rows.
            var count = table.Length < 4 ? 0 : *(uint*)start;
            var row = (MIB_TCPROW_OWNER_PID*)(start + 4);
            for (var i = 0; i < count; i++, row++)
            {
                // Port swaps the two low bytes of the network-order value: a stored 0x5000 becomes
                // 0x0050, which is port 80.
                rows.Add(((int)row->dwOwningPid, row->dwState,
                    new IPEndPoint(row->dwLocalAddr, Port(row->dwLocalPort)),
                    new IPEndPoint(row->dwRemoteAddr, Port(row->dwRemotePort))));
            }
        }

        table = Read((buffer, size) => GetExtendedTcpTable(buffer, size, false, AF_INET6, TCP_TABLE_OWNER_PID_ALL, 0));
        fixed (byte* start = table)
        {
            var count = table.Length < 4 ? 0 : *(uint*)start;
            // IPv6 rows have a different layout and size, so row++ steps by MIB_TCP6ROW_OWNER_PID.
            var row = (MIB_TCP6ROW_OWNER_PID*)(start + 4);
            for (var i = 0; i < count; i++, row++)
            {
                rows.Add(((int)row->dwOwningPid, row->dwState,
                    new IPEndPoint(Address(row->ucLocalAddr, row->dwLocalScopeId), Port(row->dwLocalPort)),
                    new IPEndPoint(Address(row->ucRemoteAddr, row->dwRemoteScopeId), Port(row->dwRemotePort))));
            }
        }

        return rows;
    }

    private static List<(int Pid, IPEndPoint Local)> UdpRows()
    {
        var rows = new List<(int, IPEndPoint)>();

        var table = Read((buffer, size) => GetExtendedUdpTable(buffer, size, false, AF_INET, UDP_TABLE_OWNER_PID, 0));
        fixed (byte* start = table)
        {
            var count = table.Length < 4 ? 0 : *(uint*)start;
            var row = (MIB_UDPROW_OWNER_PID*)(start + 4);
            for (var i = 0; i < count; i++, row++)
            {
                // UDP rows carry only the local endpoint and the owner PID.
                rows.Add(((int)row->dwOwningPid, new IPEndPoint(row->dwLocalAddr, Port(row->dwLocalPort))));
            }
        }

        table = Read((buffer, size) => GetExtendedUdpTable(buffer, size, false, AF_INET6, UDP_TABLE_OWNER_PID, 0));
        fixed (byte* start = table)
        {
            var count = table.Length < 4 ? 0 : *(uint*)start;
            var row = (MIB_UDP6ROW_OWNER_PID*)(start + 4);
            for (var i = 0; i < count; i++, row++)
            {
                rows.Add(((int)row->dwOwningPid,
                    new IPEndPoint(Address(row->ucLocalAddr, row->dwLocalScopeId), Port(row->dwLocalPort))));
            }
        }

        return rows;
    }

    /// <summary>
    /// Appelle la fonction jusqu'à ce que le tampon suffise : la table peut grandir entre le
    /// calcul de sa taille et sa lecture. Vide en cas d'échec.
    /// </summary>
    private static byte[] Read(Func<nint, nint, uint> query)
    {
        uint size = 0;
        // The first call passes a null buffer with size 0 and receives the required length in
        // size.
        var result = query(0, (nint)(&size));
        // Any other first result, such as a failure, skips the loop and ends in an empty buffer.
        for (var attempt = 0; attempt < 5 && result == ERROR_INSUFFICIENT_BUFFER; attempt++)
        {
            // The size comes from the latest call, which raises it whenever the table has grown.
            var buffer = new byte[size];
            fixed (byte* pointer = buffer)
            {
                result = query((nint)pointer, (nint)(&size));
            }

            if (result == 0)
            {
                return buffer;
            }
        }

        // After five undersized attempts or any other error, the caller sees zero rows.
        return [];
    }

    /// <summary>Le port est rangé dans l'ordre du réseau, sur les 16 bits de poids faible.</summary>
    private static int Port(uint value) => (int)(((value & 0xFF) << 8) | ((value >> 8) & 0xFF));

    /// <summary>
    /// Reads exactly 16 bytes from the fixed address field of a row.
    /// </summary>
    private static IPAddress Address(byte* bytes, uint scope)
        => new(new ReadOnlySpan<byte>(bytes, 16), scope);

    /// <summary>
    /// Rows are read by pointer casts, so the field order and sizes must match the native row
    /// exactly, or every later row shifts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint dwState;
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwRemoteAddr;
        public uint dwRemotePort;
        public uint dwOwningPid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCP6ROW_OWNER_PID
    {
        /// <summary>
        /// Fixed-size byte buffers keep the struct unmanaged, so pointers to it are allowed.
        /// </summary>
        public fixed byte ucLocalAddr[16];
        public uint dwLocalScopeId;
        public uint dwLocalPort;
        public fixed byte ucRemoteAddr[16];
        public uint dwRemoteScopeId;
        public uint dwRemotePort;
        public uint dwState;
        public uint dwOwningPid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_UDPROW_OWNER_PID
    {
        public uint dwLocalAddr;
        public uint dwLocalPort;
        public uint dwOwningPid;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_UDP6ROW_OWNER_PID
    {
        public fixed byte ucLocalAddr[16];
        public uint dwLocalScopeId;
        public uint dwLocalPort;
        public uint dwOwningPid;
    }

    /// <summary>
    /// The table and size pointers are passed as nint, and the size is both read and written by the
    /// call.
    /// </summary>
    [LibraryImport("iphlpapi.dll")]
    private static partial uint GetExtendedTcpTable(nint table, nint size, [MarshalAs(UnmanagedType.Bool)] bool order, int family, int tableClass, uint reserved);

    [LibraryImport("iphlpapi.dll")]
    private static partial uint GetExtendedUdpTable(nint table, nint size, [MarshalAs(UnmanagedType.Bool)] bool order, int family, int tableClass, uint reserved);
}
