/*
 * Decides whether a loaded assembly belongs to a fixed list of allowed packages and versions, and
 * whether its strong-name signature matches the expected key. It returns a result code and, on
 * success, the trust scopes of the matching entry. Validate runs the cheap checks first (name,
 * version, key presence, key bytes) and only then passes the raw file bytes to
 * VerifyStrongNameSignature. That method parses the expected key blob into RSA parameters, walks
 * the PE headers by hand to find the CLR header and the signature bytes, and calls
 * ComputeStrongNameHash, which rehashes the file without the checksum, the certificate entry and
 * the signature bytes. RvaToFileOffset turns RVAs into file offsets for both lookups, and the
 * static trust table is the only state the methods share.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Mono.Cecil;

/// <summary>
/// Validates assembly integrity using strong name verification.
/// Extracts RSA parameters from the assembly's public key and verifies signatures using standard crypto APIs.
/// </summary>
public static class AssemblyIntegrityValidator
{
    /// <summary>Well-known public keys for trusted packages.</summary>
    private static class KnownPublicKeys
    {
        // Microsoft keys
        public static string Microsoft = "0024000004800000940000000602000000240000525341310004000001000100F33A29044FA9D740C9B3213A93E57C84B472C84E0B8A0E1AE48E67A9F8F6DE9D5F7F3D52AC23E48AC51801F1DC950ABE901DA34D2A9E3BAADB141A17C77EF3C565DD5EE5054B91CF63BB3C6AB83F72AB3AAFE93D0FC3C2348B764FAFB0B1C0733DE51459AEAB46580384BF9D74C4E28164B7CDE247F891BA07891C9D872AD2BB";
        public static string MicrosoftIdentityModel = "0024000004800000940000000602000000240000525341310004000001000100B5FC90E7027F67871E773A8FDE8938C81DD402BA65B9201D60593E96C492651E889CC13F1415EBB53FAC1131AE0BD333C5EE6021672D9718EA31A8AEBD0DA0072F25D87DBA6FC90FFD598ED4DA35E44C398C454307E8E33B8426143DAEC9F596836F97C8F74750E5975C64E2189F45DEF46B2A2B1247ADC3652BF5C308055DA9";

        // Third-party keys
        public static string Npgsql = "00240000048000009400000006020000002400005253413100040000010001002B3C590B2A4E3D347E6878DC0FF4D21EB056A50420250C6617044330701D35C98078A5DF97A62D83C9A2DB2D072523A8FC491398254C6B89329B8C1DCEF43A1E7AA16153BCEA2AE9A471145624826F60D7C8E71CD025B554A0177BD935A7809629F0A7AFC778EBB4AD033E1BF512C1A9C6CEEA26B077BC46CAC93800435E77EE";
        public static string Newtonsoft = "0024000004800000940000000602000000240000525341310004000001000100F561DF277C6C0B497D629032B410CDCF286E537C054724F7FFA0164345F62B3E642029D7A80CC351918955328C4ADC8A048823EF90B0CF38EA7DB0D729CAF2B633C3BABE08B0310198C1081995C19029BC675193744EAB9D7345B8A67258EC17D112CEBDBBB2A281487DCEEAFB9D83AA930F32103FBE1D2911425BC5744002C7";
        public static string YamlDotNet = "002400000480000094000000060200000024000052534131000400000100010065E52A453DDE5C5B4BE5BBE2205755727FCE80244B79B894FAF8793D80F7DB9A96D360B51C220782DB32AACEE4CB5B8A91BEE33AEEC700E1F21895C4BAADEF501EEEAC609220D1651603B378173811EE5BB6A002DF973D38821BD2FEF820C00C174A69FAEC326A1983B570F07EC66147026B9C8753465DE3A8D0C44B613B02AF";
        public static string MySqlConnector = "00240000048000001402000006020000002400005253413100100000010001000521C81BF0F0EC7B261BB89BB583611D3767205D542C16C9353E317455ACF612D3EC3DD03B77E7E6FDA1AA8F15C58576D90DAE0FB9F4FD4BD48709AE199B8C771963FA67D70B35F7ED2FBB6C60423935ADFAE0606716EA6CE31A1FCD56FDB206FC0C3B1205EC6BA56FB20C14C42105A601DDD0BFAEA7207D535B29A39FFE82F00880F4F64F86E6BCF26EB5242A133BAD9D7A32E3126036B68B13B413CE4097DFC18D9A5B1E494F1AED54DC84D7089FD0D931A49E679FDC7C8F07A5121DF38EC27C2C9993A8F8F136B2937849AED32AEF7324A5B7E482DC2EB693C7988F6074E82E75A41DD001587BE4D79108588B25D40ED9AEB30FF921EDAF509C94F71428E48219BA940F5F10C061421DC0C006E09FEADEC30DF20B2D13D02C3CE4CEB32B6FBEFD254288D45F3BB2C425B197E19699D7EFDFC7ABA5DD45B727BC98ABD866D2F6E69E33A64E4B5A5AB1E4D749266C7BF285550DA9FB036F10EFF76B697DE9C5ED8DE4A3CDBCA1174543540BED6C3A95641CFDACBAC834896639F8A75ED1FB9CFD9983D83D0B43B76BD3894BD2B3DA0DD23D1E0362985217F087ACCE1A7F56546C214890ACAE8FC60E27890FF31C38578F85E220342061A1A5C867362A14AAFDFFA003DC13AF064F5F860D1757883EA5237FEED3A6228C86200062BD88F5592D5C399EF270A562D458AE8EAC5EAA382B5BCC3F64298CC34B4598F0B33D7943B8";
        public static string BCrypt = "0024000004800000940000000602000000240000525341310004000001000100FD7D3BE24BC7ACE3FE3E8AF407BD7C6AD5548F990C2E8CF7CBEFCBD9F8CBAF4B201C11C44CBF7CB5CD0492524B5A4D0EF8683A7F9911C9D75055662147475C2795D89698118D6CC90EBFC007C5608D5812EE4474ECC55F3064AE8FC689E9B227064288C6D6360CDEE9C078042DB52E93FEA6885E10966A5B5743620BC3748AED";
    }

    /// <summary>
    /// Lookup table read by both public methods. A package name may appear in more than one entry:
    /// GetTrustedVersions merges their versions, and Validate uses the first entry whose version
    /// set holds the exact version string. Key strings are hex-decoded only after an entry matches,
    /// so a malformed key string shows up as ParseError during validation rather than when the
    /// table is built.
    /// </summary>
    private static readonly TrustedEntry[] TrustedEntries =
    [
        new("Microsoft.Extensions.Logging.Abstractions", KnownPublicKeys.Microsoft,
            Versions: ["2.1.0.0", "2.1.1.0",
                "3.1.0.0", "3.1.1.0", "3.1.2.0", "3.1.3.0", "3.1.4.0", "3.1.5.0", "3.1.6.0", "3.1.7.0",
                "3.1.8.0", "3.1.9.0", "3.1.10.0", "3.1.11.0", "3.1.12.0", "3.1.13.0", "3.1.14.0", "3.1.15.0",
                "3.1.16.0", "3.1.17.0", "3.1.18.0", "3.1.19.0", "3.1.20.0", "3.1.21.0", "3.1.22.0", "3.1.23.0",
                "3.1.24.0", "3.1.25.0", "3.1.26.0", "3.1.27.0", "3.1.28.0", "3.1.29.0", "3.1.30.0", "3.1.31.0",
                "3.1.32.0",
                "6.0.0.0", "7.0.0.0", "8.0.0.0", "9.0.0.0", "10.0.0.0"],
            Scopes: [TrustScope.SkipIlVerification]),
        new("Microsoft.Extensions.DependencyInjection", KnownPublicKeys.Microsoft,
            Versions: ["2.1.0.0", "2.1.1.0",
                "3.1.0.0", "3.1.1.0", "3.1.2.0", "3.1.3.0", "3.1.4.0", "3.1.5.0", "3.1.6.0", "3.1.7.0",
                "3.1.8.0", "3.1.9.0", "3.1.10.0", "3.1.11.0", "3.1.12.0", "3.1.13.0", "3.1.14.0", "3.1.15.0",
                "3.1.16.0", "3.1.17.0", "3.1.18.0", "3.1.19.0", "3.1.20.0", "3.1.21.0", "3.1.22.0", "3.1.23.0",
                "3.1.24.0", "3.1.25.0", "3.1.26.0", "3.1.27.0", "3.1.28.0", "3.1.29.0", "3.1.30.0", "3.1.31.0",
                "3.1.32.0",
                "6.0.0.0", "7.0.0.0", "8.0.0.0", "9.0.0.0", "10.0.0.0"],
            Scopes: [TrustScope.SkipCasVerification]),
        new("Microsoft.Extensions.Configuration", KnownPublicKeys.Microsoft,
            Versions: ["2.1.0.0", "2.1.1.0",
                "3.1.0.0", "3.1.1.0", "3.1.2.0", "3.1.3.0", "3.1.4.0", "3.1.5.0", "3.1.6.0", "3.1.7.0",
                "3.1.8.0", "3.1.9.0", "3.1.10.0", "3.1.11.0", "3.1.12.0", "3.1.13.0", "3.1.14.0", "3.1.15.0",
                "3.1.16.0", "3.1.17.0", "3.1.18.0", "3.1.19.0", "3.1.20.0", "3.1.21.0", "3.1.22.0", "3.1.23.0",
                "3.1.24.0", "3.1.25.0", "3.1.26.0", "3.1.27.0", "3.1.28.0", "3.1.29.0", "3.1.30.0", "3.1.31.0",
                "3.1.32.0",
                "6.0.0.0", "7.0.0.0", "8.0.0.0", "9.0.0.0", "10.0.0.0"],
            Scopes: [TrustScope.SkipIlVerification]),
        new("Newtonsoft.Json", KnownPublicKeys.Newtonsoft,
            Versions: ["13.0.0.0"],
            Scopes: [TrustScope.SkipIlVerification, TrustScope.SkipCasVerification]),
        new("YamlDotNet", KnownPublicKeys.YamlDotNet,
            Versions: ["6.0.0.0", "7.0.0.0", "8.0.0.0", "9.0.0.0", "10.0.0.0", "11.0.0.0", "12.0.0.0",
                "13.0.0.0", "15.0.0.0", "16.0.0.0", "17.0.0.0", "18.0.0.0"],
            Scopes: [TrustScope.SkipIlVerification]),
        new("BCrypt-Net-Next", KnownPublicKeys.BCrypt,
            Versions: ["3.3.2.0", "3.3.3.0", "3.5.0.0", "4.0.0.0", "4.0.2.0", "4.0.3.0", "4.1.0.0", "4.2.0.0", "4.2.1.0"],
            Scopes: [TrustScope.SkipIlVerification]),
        new("MySqlConnector", KnownPublicKeys.MySqlConnector,
            Versions: ["0.30.0.0", "0.31.0.0", "0.31.1.0", "0.31.2.0", "0.31.3.0", "0.32.0.0", "0.33.0.0",
                "0.33.1.0", "0.33.2.0", "0.34.0.0", "0.34.1.0", "0.34.2.0", "0.35.0.0", "0.36.0.0", "0.36.1.0",
                "0.37.0.0", "0.37.1.0", "0.38.0.0", "0.39.0.0", "0.40.0.0", "0.40.1.0", "0.40.2.0", "0.40.3.0",
                "0.40.4.0", "0.41.0.0", "0.42.0.0", "0.42.1.0", "0.42.2.0", "0.42.3.0", "0.43.0.0", "0.44.0.0",
                "0.44.1.0", "0.45.0.0", "0.45.1.0", "0.46.0.0", "0.46.1.0", "0.46.2.0", "0.47.0.0", "0.47.1.0",
                "0.48.0.0", "0.48.1.0", "0.48.2.0", "0.49.0.0", "0.49.1.0", "0.49.2.0", "0.49.3.0", "0.50.0.0",
                "0.51.0.0", "0.51.1.0", "0.52.0.0", "0.53.0.0", "0.54.0.0", "0.55.0.0", "0.56.0.0", "0.57.0.0",
                "0.58.0.0", "0.59.0.0", "0.59.1.0", "0.59.2.0", "0.60.0.0", "0.60.1.0", "0.60.2.0", "0.60.3.0",
                "0.60.4.0", "0.61.0.0", "0.62.0.0", "0.63.0.0", "0.63.1.0", "0.63.2.0", "0.64.0.0", "0.64.1.0",
                "0.64.2.0", "0.65.0.0", "0.66.0.0", "0.67.0.0", "0.68.0.0", "0.68.1.0", "0.69.0.0", "0.69.1.0",
                "0.69.2.0", "0.69.3.0", "0.69.4.0", "0.69.5.0", "0.69.6.0", "0.69.7.0", "0.69.8.0", "0.69.9.0",
                "0.69.10.0", "1.0.0.0", "2.0.0.0"],
            Scopes: [TrustScope.SkipIlVerification]),
        new("Microsoft.EntityFrameworkCore", KnownPublicKeys.Microsoft,
            Versions: ["2.1.0.0", "2.1.1.0", "2.1.2.0", "2.1.3.0", "2.1.4.0", "2.1.8.0", "2.1.11.0",
                "2.1.14.0", "2.3.0.0", "3.0.0.0", "3.0.1.0", "3.0.2.0", "3.0.3.0",
                "3.1.0.0", "3.1.1.0", "3.1.2.0", "3.1.3.0", "3.1.4.0", "3.1.5.0", "3.1.6.0", "3.1.7.0",
                "3.1.8.0", "3.1.9.0", "3.1.10.0", "3.1.11.0", "3.1.12.0", "3.1.13.0", "3.1.14.0", "3.1.15.0",
                "3.1.16.0", "3.1.17.0", "3.1.18.0", "3.1.19.0", "3.1.20.0", "3.1.21.0", "3.1.22.0", "3.1.23.0",
                "3.1.24.0", "3.1.25.0", "3.1.26.0", "3.1.27.0", "3.1.28.0", "3.1.29.0", "3.1.30.0", "3.1.31.0",
                "3.1.32.0",
                "6.0.0.0", "6.0.1.0", "6.0.2.0", "6.0.3.0", "6.0.4.0", "6.0.5.0", "6.0.6.0", "6.0.7.0",
                "6.0.8.0", "6.0.9.0", "6.0.10.0", "6.0.11.0", "6.0.12.0", "6.0.13.0", "6.0.14.0", "6.0.15.0",
                "6.0.16.0", "6.0.18.0", "6.0.19.0", "6.0.20.0", "6.0.21.0", "6.0.22.0", "6.0.23.0", "6.0.24.0",
                "6.0.25.0", "6.0.26.0", "6.0.27.0", "6.0.28.0", "6.0.29.0", "6.0.30.0", "6.0.31.0", "6.0.32.0",
                "6.0.33.0", "6.0.35.0", "6.0.36.0",
                "7.0.0.0", "7.0.1.0", "7.0.2.0", "7.0.3.0", "7.0.4.0", "7.0.5.0", "7.0.7.0", "7.0.8.0",
                "7.0.9.0", "7.0.10.0", "7.0.11.0", "7.0.12.0", "7.0.13.0", "7.0.14.0", "7.0.15.0", "7.0.16.0",
                "7.0.17.0", "7.0.18.0", "7.0.19.0", "7.0.20.0",
                "8.0.0.0", "8.0.1.0", "8.0.2.0", "8.0.3.0", "8.0.4.0", "8.0.5.0", "8.0.6.0", "8.0.7.0",
                "8.0.8.0", "8.0.10.0", "8.0.11.0", "8.0.12.0", "8.0.13.0", "8.0.14.0", "8.0.15.0", "8.0.16.0",
                "8.0.17.0", "8.0.18.0", "8.0.19.0", "8.0.20.0", "8.0.21.0", "8.0.22.0", "8.0.23.0", "8.0.24.0",
                "8.0.25.0", "8.0.26.0", "8.0.27.0", "8.0.28.0", "8.0.29.0", "8.0.30.0",
                "9.0.0.0", "9.0.1.0", "9.0.2.0", "9.0.3.0", "9.0.4.0", "9.0.5.0", "9.0.6.0", "9.0.7.0",
                "9.0.8.0", "9.0.9.0", "9.0.10.0", "9.0.11.0", "9.0.12.0", "9.0.13.0", "9.0.14.0", "9.0.15.0",
                "9.0.16.0", "9.0.17.0", "9.0.18.0", "9.0.19.0",
                "10.0.0.0", "10.0.1.0", "10.0.2.0", "10.0.3.0", "10.0.4.0", "10.0.5.0", "10.0.6.0", "10.0.7.0",
                "10.0.8.0", "10.0.9.0", "10.0.10.0", "10.0.11.0"],
            Scopes: [TrustScope.SkipIlVerification]),
        new("Npgsql", KnownPublicKeys.Npgsql,
            Versions: ["4.0.14.0", "4.0.15.0", "4.0.16.0", "4.0.17.0",
                "4.1.13.0", "4.1.14.0",
                "5.0.18.0",
                "6.0.11.0", "6.0.12.0", "6.0.13.0",
                "7.0.7.0", "7.0.8.0", "7.0.9.0", "7.0.10.0",
                "8.0.3.0", "8.0.4.0", "8.0.5.0", "8.0.6.0", "8.0.7.0", "8.0.8.0", "8.0.9.0",
                "9.0.1.0", "9.0.2.0", "9.0.3.0", "9.0.4.0", "9.0.5.0",
                "10.0.0.0", "10.0.1.0", "10.0.2.0", "10.0.3.0"],
            Scopes: [TrustScope.SkipIlVerification, TrustScope.SkipCasVerification]),
        new("Microsoft.IdentityModel.Tokens", KnownPublicKeys.MicrosoftIdentityModel,
            Versions: ["5.7.0.0", "0.0.1.0",
                "7.7.1.0", "7.7.2.0", "7.7.3.0",
                "8.0.1.0", "8.0.2.0",
                "8.1.0.0", "8.1.1.0", "8.1.2.0",
                "8.2.0.0", "8.2.1.0",
                "8.3.0.0", "8.3.1.0",
                "8.4.0.0",
                "8.5.0.0",
                "8.6.0.0", "8.6.1.0",
                "8.7.0.0",
                "8.8.0.0",
                "8.9.0.0",
                "8.10.0.0",
                "8.11.0.0",
                "8.12.0.0", "8.12.1.0",
                "8.13.0.0", "8.13.1.0",
                "8.14.0.0",
                "8.15.0.0",
                "8.16.0.0",
                "8.17.0.0",
                "8.18.0.0",
                "8.19.0.0", "8.19.1.0", "8.19.2.0",
                "8.21.0.0",
                "8.22.0.0"],
            Scopes: [TrustScope.SkipIlVerification, TrustScope.SkipPInvokeVerification]),
    ];

    /// <summary>
    /// Each failure value names the first check in Validate that rejected the assembly. ParseError
    /// covers any exception thrown along the way, including one from a null assembly.
    /// </summary>
    public enum ValidationResult
    {
        Valid,
        UntrustedAssemblyName,
        UntrustedVersion,
        PublicKeyMismatch,
        NotSigned,
        SignatureInvalid,
        ParseError
    }

    /// <summary>
    /// Handed to the caller of Validate only on success, taken from the matched entry; nothing in
    /// this class acts on them.
    /// </summary>
    public enum TrustScope
    {
        SkipIlVerification,
        SkipCasVerification,
        SkipPInvokeVerification,
        SkipR2RVerification,
    }

    public static string[] GetTrustedVersions(string packageName)
    {
        var versions = new List<string>();
        foreach (var entry in TrustedEntries)
        {
            if (entry.PackageName.Equals(packageName, StringComparison.OrdinalIgnoreCase))
            {
                versions.AddRange(entry.Versions);
            }
        }
        return versions.Distinct().ToArray();
    }

    /// <summary>
    /// The checks run in a fixed order (name, version, key presence, key equality, then the costly
    /// signature check), so the first failing step decides the result. scopes stays empty unless
    /// Valid is returned.
    /// </summary>
    public static ValidationResult Validate(AssemblyDefinition? assembly, MemoryStream assemblyStream, out TrustScope[] scopes)
    {
        scopes = [];

        try
        {
            // A null assembly throws here, and the catch below turns that into ParseError.
            var assemblyName = assembly.Name;

            var entries = TrustedEntries.Where(e => string.Equals(e.PackageName, assemblyName.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (entries.Length == 0)
                return ValidationResult.UntrustedAssemblyName;

            var entry = entries.FirstOrDefault(e => e.Versions.Contains(assemblyName.Version.ToString()));
            if (entry == null)
                return ValidationResult.UntrustedVersion;

            if (!assemblyName.HasPublicKey)
                return ValidationResult.NotSigned;

            // FromHexString throws on odd-length or non-hex input, which the catch turns into
            // ParseError.
            var expectedKeyBytes = Convert.FromHexString(entry.PublicKey);

            // Compares the whole blob, including the 12-byte header that VerifyStrongNameSignature
            // parses later, so any header difference also counts as a mismatch.
            if (!ByteArraysEqual(assemblyName.PublicKey, expectedKeyBytes))
                return ValidationResult.PublicKeyMismatch;

            // MemoryStream.ToArray copies the whole stream contents whatever the current Position,
            // so the caller need not rewind the stream.
            var fileBytes = assemblyStream.ToArray();

            if (!VerifyStrongNameSignature(assembly, fileBytes, expectedKeyBytes))
                return ValidationResult.SignatureInvalid;

            // Hands out the entry's own array, not a copy.
            scopes = entry.Scopes;
            return ValidationResult.Valid;
        }
        catch
        {
            return ValidationResult.ParseError;
        }
    }

    /// <summary>
    /// Verifies a strong-name signed assembly by extracting RSA parameters directly
    /// from the public key blob and using standard .NET cryptography APIs.
    /// </summary>
    private static bool VerifyStrongNameSignature(AssemblyDefinition? assembly, byte[] buffer, byte[] publicKey)
    {
        // At least the 12-byte header must be present before HashAlgId and size can be read.
        if (publicKey.Length < 12)
            return false;

        // Parse strong name blob header: SigAlgId(4) + HashAlgId(4) + size(4)
        var hashAlgId = BinaryPrimitives.ReadUInt32LittleEndian(publicKey.AsSpan(4));
        // size is the length of the key blob after the header; the check below makes sure the
        // whole blob lies inside the array.
        var size = BinaryPrimitives.ReadUInt32LittleEndian(publicKey.AsSpan(8));

        if (publicKey.Length < 12 + size)
            return false;

        // Public key blob starts at offset 12 (BLOBHEADER)
        var snOffset = 12;

        // The blob must start with the two header bytes 0x06 and 0x02; anything else is rejected
        // before any RSA field is read.
        if (publicKey[snOffset] != 0x06 || publicKey[snOffset + 1] != 0x02)
            return false;

        // bytes 8-11: magic ("RSA1"), bytes 12-15: bit length, bytes 16-19: exponent
        var rsaStart = snOffset + 8;
        // The magic is compared as a little-endian uint, so the bytes must appear in file order as
        // "RSA1".
        if (BinaryPrimitives.ReadUInt32LittleEndian(publicKey.AsSpan(rsaStart)) != 0x31415352)
            return false;

        var bitLen = BinaryPrimitives.ReadUInt32LittleEndian(publicKey.AsSpan(rsaStart + 4));
        var exponent = BinaryPrimitives.ReadUInt32LittleEndian(publicKey.AsSpan(rsaStart + 8));
        // Worked example: a bitLen of 1024 gives 128 modulus bytes starting at offset 32 (12 + 8 +
        // 12), so the key must be at least 160 bytes long.
        var modulusByteLen = (int)(bitLen / 8);
        var modulusOffset = rsaStart + 12;

        if (publicKey.Length < modulusOffset + modulusByteLen)
            return false;

        var modulus = new byte[modulusByteLen];
        Array.Copy(publicKey, modulusOffset, modulus, 0, modulusByteLen);
        Array.Reverse(modulus); // little-endian → big-endian (RSAParameters format)

        // Convert exponent: little-endian uint32 → big-endian byte[], strip leading zeros
        var exponentBytes = BitConverter.GetBytes(exponent);
        Array.Reverse(exponentBytes);
        var expStart = 0;
        // On a little-endian host, exponent 65537 gives bytes 01 00 01 00, which are reversed to
        // 00 01 00 01 and trimmed here to 01 00 01. The loop stops one byte short of the end, so
        // an exponent of zero still leaves one byte.
        while (expStart < exponentBytes.Length - 1 && exponentBytes[expStart] == 0)
            expStart++;
        exponentBytes = exponentBytes[expStart..];

        // Get signature and section info from PE headers
        if (buffer.Length < 64)
            return false;
        // The DOS header field at 0x3C holds the file offset of the PE signature; the 64-byte
        // check above keeps this read in range.
        var peOffset = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(0x3C));

        // The 24 bytes are the 4-byte PE signature plus the 20-byte COFF header, both read below.
        if (peOffset < 0 || peOffset + 24 > buffer.Length)
            return false;

        if (buffer[peOffset] != 0x50 || buffer[peOffset + 1] != 0x45  // PE
            || buffer[peOffset + 2] != 0x00 || buffer[peOffset + 3] != 0x00)
            return false;

        var coffOffset = peOffset + 4;
        // NumberOfSections sits 2 bytes into the COFF header and bounds the section-table walks in
        // RvaToFileOffset and ComputeStrongNameHash.
        var numberOfSections = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(coffOffset + 2));
        var optHeaderOffset = coffOffset + 20;
        var magic = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(optHeaderOffset));
        var isPE32Plus = magic == 0x020B;
        // The 96 or 112 bytes of fixed optional-header fields come before the 16 eight-byte data
        // directories. For PE32 with peOffset 0x80: the optional header is at 0x98, the
        // directories at 0xF8, the CLR entry at 0x168 and the section table at 0x178.
        var optHeaderFieldsSize = isPE32Plus ? 112 : 96;
        var dataDirSize = 8 * 16;
        var dataDirsOffset = optHeaderOffset + optHeaderFieldsSize;
        var sectionTableOffset = dataDirsOffset + dataDirSize;

        // Read CLR runtime header data directory entry (index 14, 8 bytes: RVA + size)
        var dataDirOffset = dataDirsOffset + (14 * 8);
        if (dataDirOffset + 8 > buffer.Length)
            return false;

        // snRva holds the RVA read from directory entry 14, the CLR header. Zero means the file
        // has no managed header and is rejected.
        var snRva = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(dataDirOffset));

        if (snRva == 0)
            return false;

        // Read signature location from the strong name directory in the CLR header
        var snFileOffset = RvaToFileOffset(buffer, snRva, sectionTableOffset, numberOfSections);
        // The 40 bytes reach the end of the StrongNameSignature directory read next. A negative
        // offset means no section contains the RVA.
        if (snFileOffset < 0 || snFileOffset + 40 > buffer.Length)
            return false;

        // The StrongNameSignature directory sits at offset 32 of the CLR header: RVA(4) + Size(4)
        var sigRva = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(snFileOffset + 32));
        var sigSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(snFileOffset + 36));

        // A zero RVA or size means the file reserves no signature bytes, so it fails verification.
        if (sigRva == 0 || sigSize == 0)
            return false;

        // Read raw signature
        var sigFileOffset = RvaToFileOffset(buffer, sigRva, sectionTableOffset, numberOfSections);
        // The whole signature must lie inside the file before it is copied.
        if (sigFileOffset < 0 || sigFileOffset + (int)sigSize > buffer.Length)
            return false;

        var signature = new byte[(int)sigSize];
        Array.Copy(buffer, sigFileOffset, signature, 0, (int)sigSize);
        Array.Reverse(signature); // little-endian → big-endian

        // Determine hash algorithm from the CALG_* ID in the strong name blob header
        HashAlgorithmName hashAlgorithm = hashAlgId switch
        {
            0x0000800C => HashAlgorithmName.SHA256,
            0x0000800D => HashAlgorithmName.SHA384,
            0x0000800E => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA1
        };

        // Compute strong-name hash over the assembly, skipping the signature bytes
        var hashBytes = ComputeStrongNameHash(buffer, hashAlgorithm,
            peOffset, optHeaderOffset, optHeaderFieldsSize, dataDirsOffset, dataDirSize,
            sectionTableOffset, numberOfSections, sigFileOffset, (int)sigSize);

        // Verify RSA PKCS#1 v1.5 signature using extracted key parameters
        using var rsa = RSA.Create();
        // Only the modulus and exponent are imported, which gives a public-only key that can
        // verify but not sign.
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = modulus,
            Exponent = exponentBytes
        });
        // Recomputes nothing itself: it checks the digest from ComputeStrongNameHash against the
        // signature under PKCS#1 v1.5. The same hashAlgorithm is used for hashing and verifying,
        // so both sides agree on digest length.
        return rsa.VerifyHash(hashBytes, signature, hashAlgorithm, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Computes the strong-name hash of an assembly with IncrementalHash.
    ///
    /// Algorithm:
    /// 1. Hash PE DOS header + PE signature + COFF header (24 bytes)
    /// 2. Hash optional header fields with checksum zeroed
    /// 3. Hash data directories with the certificate table entry (index 4) zeroed
    /// 4. Hash section table
    /// 5. Hash section data, skipping SN signature bytes
    /// </summary>
    private static byte[] ComputeStrongNameHash(byte[] buffer, HashAlgorithmName hashAlgorithm,
        int peOffset,
        int optionalHeaderOffset, int optHeaderFieldsSize,
        int dataDirectoriesOffset, int dataDirsSize,
        int sectionTableOffset, int numberOfSections,
        int snFileOffset, int snSize)
    {
        // Exclusive end of the signature bytes. Both bounds are file offsets, like the raw-data
        // offsets read from the section headers below.
        var snEnd = snFileOffset + snSize;

        using var hash = IncrementalHash.CreateHash(hashAlgorithm);

        // Step 1: PE DOS header + stub + PE signature + COFF header
        hash.AppendData(buffer, 0, peOffset);
        // Together with the call above, this covers file bytes 0 through peOffset + 23 without a
        // gap.
        hash.AppendData(buffer, peOffset, 24);

        // Step 2: Optional header fields (checksum zeroed at offset 64)
        var optHeader = new byte[optHeaderFieldsSize];
        // Copying into a scratch array lets the checksum be zeroed without changing the buffer
        // that the section loop reads later. The checksum sits at offset 64 in both PE32 and
        // PE32+.
        Array.Copy(buffer, optionalHeaderOffset, optHeader, 0, optHeaderFieldsSize);
        Array.Clear(optHeader, 64, 4); // Zero checksum (bytes 64-67 within optional header)
        hash.AppendData(optHeader, 0, optHeaderFieldsSize);

        // Step 3: Data directories (certificate table entry at index 4, bytes 32-39 zeroed)
        var dataDirs = new byte[dataDirsSize];
        Array.Copy(buffer, dataDirectoriesOffset, dataDirs, 0, dataDirsSize);
        // Zeroing directory index 4 (bytes 32-39) keeps the hash the same whether or not a
        // certificate table is attached.
        Array.Clear(dataDirs, 4 * 8, 8); // Zero certificate table entry
        hash.AppendData(dataDirs, 0, dataDirsSize);

        // Step 4: Section headers
        hash.AppendData(buffer, sectionTableOffset, numberOfSections * 40);

        // Step 5: Hash section data, skip SN signature region
        for (var i = 0; i < numberOfSections; i++)
        {
            var sectionOffset = sectionTableOffset + (i * 40);
            // SizeOfRawData is at +16 and PointerToRawData at +20 of each 40-byte header, so the
            // loop hashes file bytes, not the mapped image.
            var rawDataSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(sectionOffset + 16));
            var rawDataOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(sectionOffset + 20));
            var remaining = (int)rawDataSize;

            // Splits each section around the signature range [snFileOffset, snEnd). Worked
            // example: raw data 0x200..0x1200 with a signature at 0x400 of size 0x80 hashes 0x200
            // bytes from 0x200, skips 0x80 bytes, then hashes the last 0xD80 bytes from 0x480.
            while (remaining > 0)
            {
                if (rawDataOffset >= snFileOffset && rawDataOffset < snEnd)
                {
                    var skipCount = snEnd - rawDataOffset;
                    // If the signature runs to or past the end of the section, nothing more of
                    // this section is hashed.
                    if (skipCount >= remaining)
                        break;
                    rawDataOffset += skipCount;
                    remaining -= skipCount;
                }
                else if (rawDataOffset < snFileOffset)
                {
                    // Hashes only up to where the signature starts, so the next pass enters the
                    // skip branch.
                    var hashCount = Math.Min(remaining, snFileOffset - rawDataOffset);
                    hash.AppendData(buffer, rawDataOffset, hashCount);
                    rawDataOffset += hashCount;
                    remaining -= hashCount;
                }
                else
                {
                    // The position is at or past snEnd here, so the rest of the section is hashed
                    // in one call.
                    hash.AppendData(buffer, rawDataOffset, remaining);
                    remaining = 0;
                }
            }
        }

        // Returns the digest of everything appended above, in that order.
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Finds the section whose range holds rva and moves the address onto that section's raw data.
    /// Example: virtualAddress 0x2000 and pointerToRawData 0x200 map RVA 0x2048 to file offset
    /// 0x248. Returns -1 if a header would run past the buffer or no section matches; both callers
    /// test for a negative result.
    /// </summary>
    private static int RvaToFileOffset(byte[] buffer, uint rva, int sectionTableOffset, int numberOfSections)
    {
        for (var i = 0; i < numberOfSections; i++)
        {
            var sectionOffset = sectionTableOffset + (i * 40);
            if (sectionOffset + 40 > buffer.Length)
                return -1;

            var virtualAddress = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(sectionOffset + 12));
            var virtualSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(sectionOffset + 16));
            var pointerToRawData = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(sectionOffset + 20));

            if (rva >= virtualAddress && rva < virtualAddress + virtualSize)
                return (int)(rva - virtualAddress + pointerToRawData);
        }

        return -1;
    }

    /// <summary>Constant-time byte array comparison to prevent timing attacks.</summary>
    private static bool ByteArraysEqual(byte[]? a, byte[]? b)
    {
        // Two nulls compare equal.
        if (a is null && b is null) return true;
        if (a is null || b is null) return false;
        // Arrays of different lengths return early, so only equal-length arrays run the full loop.
        if (a.Length != b.Length) return false;

        // Each XOR is ORed into result, so any differing byte leaves it nonzero. The loop visits
        // every index wherever the first difference lies.
        var result = 0;
        for (var i = 0; i < a.Length; i++)
            result |= a[i] ^ b[i];
        return result == 0;
    }

    /// <summary>
    /// Versions is a HashSet so that Validate's Contains is a hash lookup. The table's collection
    /// expressions build it with the default string comparer, so version matching is exact.
    /// </summary>
    private record TrustedEntry(
        string PackageName,
        string PublicKey,
        HashSet<string> Versions,
        TrustScope[] Scopes);
}
