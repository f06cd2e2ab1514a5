/*
 * Adds allow-rules for small framework libraries to a CasCore policy builder. Each method takes a
 * `CasPolicyBuilder`, chains `Allow` calls onto it and returns the result, so callers can chain
 * helpers in any order, and no state is kept between calls. `TypeBinding` entries admit single
 * types at a stated accessibility level, and `AssemblyBinding` entries admit whole assemblies. The
 * console helper also binds internal `System.Console` types looked up by name, adding rules for
 * individual methods only when those lookups succeed.
 */
using System;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using DouglasDwyer.CasCore;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace CitizenFX.Host.Security
{
    public static partial class SecurityPolicy
    {
        /// <summary>
        /// Admits the `System.Formats.Asn1` reader, writer and decoder types together with the tag,
        /// rule, option and exception types their members take or throw, so sandboxed code can name
        /// the supporting enums and structs as well as the readers and writers, all at the `Public`
        /// level.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedFormats(CasPolicyBuilder builder)
        {
            return builder.Allow(new TypeBinding(typeof(Asn1Tag), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(AsnContentException), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(AsnEncodingRules), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(AsnDecoder), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(AsnReader), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(AsnReaderOptions), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(AsnWriter), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(TagClass), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(UniversalTagNumber), Accessibility.Public));
        }
        /// <summary>
        /// Lists Brotli, Deflate, GZip, ZLib and Zip archive types one by one at the `Public`
        /// level, including the option, level, mode and strategy types those streams and encoders
        /// take as arguments.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedCompression(CasPolicyBuilder builder)
        {
            return builder.Allow(new TypeBinding(typeof(BrotliCompressionOptions), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(BrotliStream), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(BrotliDecoder), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(BrotliEncoder), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(ZipArchive), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(ZipArchiveEntry), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(ZipArchiveMode), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(DeflateStream), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(CompressionLevel), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(CompressionMode), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(GZipStream), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(ZLibCompressionOptions), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(ZLibCompressionStrategy), Accessibility.Public))
                                   .Allow(new TypeBinding(typeof(ZLibStream), Accessibility.Public));
        }
        /// <summary>
        /// The URI types are bound at `Accessibility.Private`, a different level from the `Public`
        /// used for the ASN.1 and compression types above; the enums and `UriCreationOptions` are
        /// included because `Uri` constructors and methods take them as parameters.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedUri(CasPolicyBuilder builder)
        {
            return builder.Allow(new TypeBinding(typeof(Uri), Accessibility.Private))
                                   .Allow(new TypeBinding(typeof(UriBuilder), Accessibility.Private))
                                   .Allow(new TypeBinding(typeof(UriCreationOptions), Accessibility.Private))
                                   .Allow(new TypeBinding(typeof(UriKind), Accessibility.Private))
                                   .Allow(new TypeBinding(typeof(UriComponents), Accessibility.Private))
                                   .Allow(new TypeBinding(typeof(UriFormat), Accessibility.Private))
                                   .Allow(new TypeBinding(typeof(UriHostNameType), Accessibility.Private))
                                   .Allow(new TypeBinding(typeof(UriParser), Accessibility.Private))
                                   .Allow(new TypeBinding(typeof(UriPartial), Accessibility.Private));
        }
        /// <summary>
        /// Beyond the public console types, the internal stream, reader and encoding types that
        /// `Console` uses are named by assembly-qualified strings, because they cannot be written
        /// with `typeof`.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedSystemConsole(CasPolicyBuilder builder)
        {
            // The result is kept in `builder` rather than returned at once, because the three
            // conditional blocks below keep chaining onto it.
            builder = builder.Allow(new TypeBinding(typeof(System.Console), Accessibility.Private))
                             .Allow(new TypeBinding(typeof(ConsoleColor), Accessibility.Private))
                             .Allow(new TypeBinding(typeof(ConsoleCancelEventArgs), Accessibility.Private))
                             .Allow(new TypeBinding(typeof(ConsoleCancelEventHandler), Accessibility.Private))
                             .Allow(new TypeBinding(typeof(ConsoleSpecialKey), Accessibility.Private))
                             .Allow(new TypeBinding(typeof(ConsoleKey), Accessibility.Private))
                             .Allow(new TypeBinding(typeof(ConsoleKeyInfo), Accessibility.Private))
                             .Allow(new TypeBinding(typeof(ConsoleModifiers), Accessibility.Private))
                             .Allow(new TypeBinding(Type.GetType("System.IO.ConsoleStream, System.Console"), Accessibility.Public))
                             .Allow(new TypeBinding(Type.GetType("System.IO.SyncTextReader, System.Console"), Accessibility.Public));

            // `Type.GetType` returns null when the loaded `System.Console` holds no type of this
            // name, and then the block adds nothing and the method goes on to the next lookup.
            var osEncodingType = Type.GetType("System.Text.OSEncoding, System.Console");
            if (osEncodingType is not null)
            {
                // Binding the type at `None` grants nothing by default, so only the listed methods
                // are admitted, each with its own level; overloads are told apart by their
                // parameter type arrays, so for example `GetBytes(string, int, int, byte[], int)`
                // and `GetBytes(char[], int, int, byte[], int)` are two separate rules, and the
                // `GetCharCount` and `GetChars` overloads are given `Private` while the byte-side
                // methods are given `Public`.
                builder = builder.Allow(new TypeBinding(osEncodingType, Accessibility.None)
                                        .WithMethod("GetByteCount", [typeof(char[]), typeof(int), typeof(int)], Accessibility.Public)
                                        .WithMethod("GetByteCount", [typeof(string)], Accessibility.Public)
                                        .WithMethod("GetBytes", [typeof(string), typeof(int), typeof(int), typeof(byte[]), typeof(int)], Accessibility.Public)
                                        .WithMethod("GetBytes", [typeof(char[]), typeof(int), typeof(int), typeof(byte[]), typeof(int)], Accessibility.Public)
                                        .WithMethod("GetCharCount", [typeof(byte[])], Accessibility.Private)
                                        .WithMethod("GetCharCount", [typeof(byte[]), typeof(int), typeof(int)], Accessibility.Private)
                                        .WithMethod("GetCharCount", [typeof(ReadOnlySpan<byte>)], Accessibility.Private)
                                        .WithMethod("GetChars", [typeof(byte[])], Accessibility.Private)
                                        .WithMethod("GetChars", [typeof(byte[]), typeof(int), typeof(int)], Accessibility.Private)
                                        .WithMethod("GetChars", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int)], Accessibility.Private)
                                        .WithMethod("GetMaxByteCount", Accessibility.Public)
                                        .WithMethod("GetMaxCharCount", Accessibility.Public)
                                        .WithMethod("get_EncodingName", Accessibility.Public)
                                        .WithMethod("GetEncoder", Accessibility.Public)
                                        .WithMethod("GetDecoder", Accessibility.Public));
            }

            // Same optional pattern for the internal encoder: if the name does not resolve, the
            // encoder rules are skipped while the encoding rules above still stand.
            var osEncoderType = Type.GetType("System.Text.OSEncoder, System.Console");
            if (osEncoderType is not null)
            {
                // `Convert` is matched by its full signature; the last three parameters are `out`
                // values (characters used, bytes used, completed), and reflection sees them as
                // by-ref types, so `MakeByRefType()` is needed for the rule to match that overload
                // instead of a plain `int`/`bool` signature.
                builder = builder.Allow(new TypeBinding(osEncoderType, Accessibility.None)
                                        .WithMethod("Reset", Accessibility.Public)
                                        .WithMethod("GetByteCount", [typeof(char[]), typeof(int), typeof(int), typeof(bool)], Accessibility.Public)
                                        .WithMethod("GetBytes", [typeof(char[]), typeof(int), typeof(int), typeof(byte[]), typeof(int), typeof(bool)], Accessibility.Public)
                                        .WithMethod("Convert", [typeof(char[]), typeof(int), typeof(int), typeof(byte[]), typeof(int), typeof(int), typeof(bool), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool).MakeByRefType()], Accessibility.Public));
            }

            // Decoder counterpart of the encoder block, with byte arrays as input and char arrays
            // as output in each listed signature.
            var dbcsDecoderType = Type.GetType("System.Text.DecoderDBCS, System.Console");
            if (dbcsDecoderType is not null)
            {

                // The overloads with and without the trailing `bool` flush flag are listed
                // separately, so each is admitted on its own.
                builder = builder.Allow(new TypeBinding(dbcsDecoderType, Accessibility.None)
                                        .WithMethod("Reset", Accessibility.Public)
                                        .WithMethod("GetCharCount", [typeof(byte[]), typeof(int), typeof(int)], Accessibility.Public)
                                        .WithMethod("GetCharCount", [typeof(byte[]), typeof(int), typeof(int), typeof(bool)], Accessibility.Public)
                                        .WithMethod("GetChars", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int)], Accessibility.Public)
                                        .WithMethod("GetChars", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int), typeof(bool)], Accessibility.Public)
                                        .WithMethod("Convert", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int), typeof(int), typeof(bool), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool).MakeByRefType()], Accessibility.Public));
            }

            // Returns the builder with every rule that was added, which may include none of the
            // three optional method-level bindings.
            return builder;
        }
        /// <summary>
        /// Admits the whole `System.Diagnostics.DiagnosticSource` assembly at `Private` instead of
        /// listing types; `Assembly.Load` by simple name throws if the assembly cannot be found, so
        /// the call fails rather than adding nothing.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedSystemDiagnosticsDiagnosticSource(CasPolicyBuilder builder)
        {
            return builder.Allow(new AssemblyBinding(Assembly.Load("System.Diagnostics.DiagnosticSource"), Accessibility.Private));
        }
        /// <summary>
        /// Four LINQ assemblies are admitted whole, one `Assembly.Load` each; if any of them fails
        /// to load, the exception escapes before the method returns, unlike the null-checked
        /// console lookups.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedSystemLinq(CasPolicyBuilder builder)
        {
            return builder.Allow(new AssemblyBinding(Assembly.Load("System.Linq"), Accessibility.Private))
                          .Allow(new AssemblyBinding(Assembly.Load("System.Linq.Parallel"), Accessibility.Private))
                          .Allow(new AssemblyBinding(Assembly.Load("System.Linq.Queryable"), Accessibility.Private))
                          .Allow(new AssemblyBinding(Assembly.Load("System.Linq.AsyncEnumerable"), Accessibility.Private));
        }
        /// <summary>
        /// Only five `System.Drawing` types are bound here, by type rather than by assembly: the
        /// two color types and three point types, including their type converters.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedSystemDrawing(CasPolicyBuilder builder)
        {
            return builder.Allow(new TypeBinding(typeof(System.Drawing.Color), Accessibility.Private))
                          .Allow(new TypeBinding(typeof(System.Drawing.ColorConverter), Accessibility.Private))
                          .Allow(new TypeBinding(typeof(System.Drawing.Point), Accessibility.Private))
                          .Allow(new TypeBinding(typeof(System.Drawing.PointF), Accessibility.Private))
                          .Allow(new TypeBinding(typeof(System.Drawing.PointConverter), Accessibility.Private));
        }
        /// <summary>
        /// Admits the whole `System.ObjectModel` assembly at `Private`, in the same way as the
        /// diagnostics helper, with the same throw on a failed load.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedSystemObjectModel(CasPolicyBuilder builder)
        {
            return builder.Allow(new AssemblyBinding(Assembly.Load("System.ObjectModel"), Accessibility.Private));
        }
    }
}
