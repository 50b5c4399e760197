using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Zenvorix.Services.Security;

/// <summary>État de la signature d'un fichier et nom de son signataire (null s'il n'y en a pas).</summary>
public sealed record SignatureInfo(SignatureState State, string? Signer);

/// <summary>
/// Vérifie la signature Authenticode d'un fichier avec WinVerifyTrust, comme l'Explorateur.
/// La plupart des fichiers de System32 et des bibliothèques de services ne portent pas de
/// signature intégrée : ils sont signés par un catalogue de Windows (.cat), que l'on cherche
/// à partir de l'empreinte du fichier avant de conclure qu'il n'est pas signé.
/// </summary>
public static unsafe partial class SignatureVerifier
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2 : la stratégie Authenticode.
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    // Aucun téléchargement pendant la vérification : seules les listes de révocation déjà en
    // cache comptent, sinon une analyse de plusieurs centaines de fichiers attendrait le réseau.
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

    // Codes qui signifient « pas de signature intégrée » : le catalogue peut encore signer le fichier.
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
    // Certificat expiré sans horodatage : le fichier est intact et son éditeur identifié.
    private const int CERT_E_EXPIRED = unchecked((int)0x800B0101);

    /// <summary>
    /// Missing si le fichier n'existe pas ; Signed pour une signature intégrée ou de catalogue
    /// valide ; Unsigned sans aucune signature ; Invalid pour une signature présente mais
    /// refusée (fichier modifié, certificat révoqué ou non approuvé).
    /// </summary>
    public static SignatureInfo Verify(string path)
    {
        if (!File.Exists(path))
        {
            return new SignatureInfo(SignatureState.Missing, null);
        }

        var (result, signer) = VerifyEmbedded(path);
        if (result is 0 or CERT_E_EXPIRED)
        {
            return new SignatureInfo(SignatureState.Signed, signer);
        }

        if (result is not (TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_PROVIDER_UNKNOWN))
        {
            return new SignatureInfo(SignatureState.Invalid, signer);
        }

        // Pas de signature dans le fichier : on cherche un catalogue, d'abord en SHA-256
        // (catalogues récents), puis en SHA-1 (catalogues plus anciens).
        foreach (var algorithm in new[] { "SHA256", null })
        {
            if (VerifyCatalog(path, algorithm) is { } catalog)
            {
                return catalog;
            }
        }

        return new SignatureInfo(SignatureState.Unsigned, null);
    }

    private static (int Result, string? Signer) VerifyEmbedded(string path)
    {
        fixed (char* file = path)
        {
            var info = new WINTRUST_FILE_INFO { cbStruct = (uint)sizeof(WINTRUST_FILE_INFO), pcwszFilePath = file };
            var data = NewData(WTD_CHOICE_FILE, &info);
            return Run(&data);
        }
    }

    /// <summary>
    /// Signature par catalogue : null quand aucun catalogue ne contient l'empreinte du fichier.
    /// </summary>
    private static SignatureInfo? VerifyCatalog(string path, string? algorithm)
    {
        nint admin;
        if (!CryptCATAdminAcquireContext2(&admin, null, algorithm, 0, 0))
        {
            return null;
        }

        try
        {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            uint size = 0;
            // Premier appel pour la taille de l'empreinte, le second la calcule.
            CryptCATAdminCalcHashFromFileHandle2(admin, handle.DangerousGetHandle(), &size, null, 0);
            if (size == 0)
            {
                return null;
            }

            var hash = new byte[size];
            fixed (byte* pHash = hash)
            {
                if (!CryptCATAdminCalcHashFromFileHandle2(admin, handle.DangerousGetHandle(), &size, pHash, 0))
                {
                    return null;
                }

                var catalog = CryptCATAdminEnumCatalogFromHash(admin, pHash, size, 0, null);
                if (catalog == 0)
                {
                    return null;
                }

                try
                {
                    var catalogInfo = new CATALOG_INFO { cbStruct = (uint)sizeof(CATALOG_INFO) };
                    if (!CryptCATCatalogInfoFromContext(catalog, &catalogInfo, 0))
                    {
                        return null;
                    }

                    // Le membre du catalogue est désigné par son empreinte en hexadécimal.
                    var tag = Convert.ToHexString(hash);
                    fixed (char* member = tag)
                    fixed (char* file = path)
                    {
                        var info = new WINTRUST_CATALOG_INFO
                        {
                            cbStruct = (uint)sizeof(WINTRUST_CATALOG_INFO),
                            pcwszCatalogFilePath = catalogInfo.wszCatalogFile,
                            pcwszMemberTag = member,
                            pcwszMemberFilePath = file,
                            pbCalculatedFileHash = pHash,
                            cbCalculatedFileHash = size,
                            hCatAdmin = admin,
                        };
                        var data = NewData(WTD_CHOICE_CATALOG, &info);
                        var (result, signer) = Run(&data);
                        return new SignatureInfo(result is 0 or CERT_E_EXPIRED ? SignatureState.Signed : SignatureState.Invalid, signer);
                    }
                }
                finally
                {
                    CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            CryptCATAdminReleaseContext(admin, 0);
        }
    }

    private static WINTRUST_DATA NewData(uint choice, void* union) => new()
    {
        cbStruct = (uint)sizeof(WINTRUST_DATA),
        dwUIChoice = WTD_UI_NONE,
        fdwRevocationChecks = WTD_REVOKE_NONE,
        dwUnionChoice = choice,
        pUnion = union,
        dwStateAction = WTD_STATEACTION_VERIFY,
        dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL,
    };

    /// <summary>Vérifie, lit le signataire tant que l'état de la vérification est ouvert, puis le referme.</summary>
    private static (int Result, string? Signer) Run(WINTRUST_DATA* data)
    {
        var action = GenericVerifyV2;
        var result = WinVerifyTrust(-1, &action, data);
        try
        {
            return (result, Signer(data->hWVTStateData));
        }
        finally
        {
            data->dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(-1, &action, data);
        }
    }

    /// <summary>Nom du sujet du certificat qui a signé (le premier de la chaîne du premier signataire).</summary>
    private static string? Signer(nint state)
    {
        if (state == 0)
        {
            return null;
        }

        var provider = WTHelperProvDataFromStateData(state);
        var signer = provider == 0 ? 0 : WTHelperGetProvSignerFromChain(provider, 0, 0, 0);
        var certificate = signer == 0 ? null : (CRYPT_PROVIDER_CERT*)WTHelperGetProvCertFromChain(signer, 0);
        if (certificate is null || certificate->pCert == 0)
        {
            return null;
        }

        using var x509 = new X509Certificate2(certificate->pCert);
        var name = x509.GetNameInfo(X509NameType.SimpleName, false);
        return string.IsNullOrWhiteSpace(name) ? x509.Subject : name;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public char* pcwszFilePath;
        public nint hFile;
        public Guid* pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public char* pcwszCatalogFilePath;
        public char* pcwszMemberTag;
        public char* pcwszMemberFilePath;
        public nint hMemberFile;
        public byte* pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public void* pUnion;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        public fixed char wszCatalogFile[260];
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CRYPT_PROVIDER_CERT
    {
        public uint cbStruct;
        public nint pCert;
    }

    [LibraryImport("wintrust.dll")]
    private static partial int WinVerifyTrust(nint hwnd, Guid* action, WINTRUST_DATA* data);

    [LibraryImport("wintrust.dll")]
    private static partial nint WTHelperProvDataFromStateData(nint state);

    [LibraryImport("wintrust.dll")]
    private static partial nint WTHelperGetProvSignerFromChain(nint provider, uint signer, int counterSigner, uint counterSignerIndex);

    [LibraryImport("wintrust.dll")]
    private static partial nint WTHelperGetProvCertFromChain(nint signer, uint certificate);

    [LibraryImport("wintrust.dll", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminAcquireContext2(nint* admin, Guid* subsystem, string? hashAlgorithm, nint strongHashPolicy, uint flags);

    [LibraryImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminCalcHashFromFileHandle2(nint admin, nint file, uint* hashSize, byte* hash, uint flags);

    [LibraryImport("wintrust.dll")]
    private static partial nint CryptCATAdminEnumCatalogFromHash(nint admin, byte* hash, uint hashSize, uint flags, nint* previous);

    [LibraryImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATCatalogInfoFromContext(nint catalog, CATALOG_INFO* info, uint flags);

    [LibraryImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminReleaseCatalogContext(nint admin, nint catalog, uint flags);

    [LibraryImport("wintrust.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CryptCATAdminReleaseContext(nint admin, uint flags);
}
