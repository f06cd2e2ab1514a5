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
        /// These members only read and write ASN.1 data held in memory. Every member is
        /// public-only, so non-public members of these types stay hidden from scripts.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedFormats(CasPolicyBuilder builder)
        {
            return builder.Allow(new TypeBinding(typeof(Asn1Tag), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(AsnContentException), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(AsnEncodingRules), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(AsnDecoder), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(AsnReader), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(AsnReaderOptions), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(AsnWriter), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(TagClass), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(UniversalTagNumber), Accessibility.PublicMembersVisible));
        }
        /// <summary>
        /// Only the stream, encoder and archive types are listed here. File-based helper types in
        /// the same namespace are not, so scripts cannot use them.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedCompression(CasPolicyBuilder builder)
        {
            return builder.Allow(new TypeBinding(typeof(BrotliCompressionOptions), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(BrotliStream), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(BrotliDecoder), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(BrotliEncoder), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(ZipArchive), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(ZipArchiveEntry), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(ZipArchiveMode), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(DeflateStream), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(CompressionLevel), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(CompressionMode), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(GZipStream), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(ZLibCompressionOptions), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(ZLibCompressionStrategy), Accessibility.PublicMembersVisible))
                                   .Allow(new TypeBinding(typeof(ZLibStream), Accessibility.PublicMembersVisible));
        }
        /// <summary>
        /// These rules only cover parsing and building addresses. The types listed here do not
        /// cover the network types that would send requests.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedUri(CasPolicyBuilder builder)
        {
            return builder.Allow(new TypeBinding(typeof(Uri), Accessibility.AllMembersVisible))
                                   .Allow(new TypeBinding(typeof(UriBuilder), Accessibility.AllMembersVisible))
                                   .Allow(new TypeBinding(typeof(UriCreationOptions), Accessibility.AllMembersVisible))
                                   .Allow(new TypeBinding(typeof(UriKind), Accessibility.AllMembersVisible))
                                   .Allow(new TypeBinding(typeof(UriComponents), Accessibility.AllMembersVisible))
                                   .Allow(new TypeBinding(typeof(UriFormat), Accessibility.AllMembersVisible))
                                   .Allow(new TypeBinding(typeof(UriHostNameType), Accessibility.AllMembersVisible))
                                   .Allow(new TypeBinding(typeof(UriParser), Accessibility.AllMembersVisible))
                                   .Allow(new TypeBinding(typeof(UriPartial), Accessibility.AllMembersVisible));
        }
        public static CasPolicyBuilder WithSandboxedSystemConsole(CasPolicyBuilder builder)
        {
            // The console types themselves are opened with all members visible. The internal
            // stream and reader types behind Console.In and Console.Out are named by string,
            // because they are not public and cannot be referenced with typeof.
            builder = builder.Allow(new TypeBinding(typeof(System.Console), Accessibility.AllMembersVisible))
                             .Allow(new TypeBinding(typeof(ConsoleColor), Accessibility.AllMembersVisible))
                             .Allow(new TypeBinding(typeof(ConsoleCancelEventArgs), Accessibility.AllMembersVisible))
                             .Allow(new TypeBinding(typeof(ConsoleCancelEventHandler), Accessibility.AllMembersVisible))
                             .Allow(new TypeBinding(typeof(ConsoleSpecialKey), Accessibility.AllMembersVisible))
                             .Allow(new TypeBinding(typeof(ConsoleKey), Accessibility.AllMembersVisible))
                             .Allow(new TypeBinding(typeof(ConsoleKeyInfo), Accessibility.AllMembersVisible))
                             .Allow(new TypeBinding(typeof(ConsoleModifiers), Accessibility.AllMembersVisible))
                             .Allow(new TypeBinding(Type.GetType("System.IO.ConsoleStream, System.Console"), Accessibility.PublicMembersVisible))
                             .Allow(new TypeBinding(Type.GetType("System.IO.SyncTextReader, System.Console"), Accessibility.PublicMembersVisible));

            // Type.GetType with a name string returns null when the type cannot be found, so each
            // internal console type is checked before it is bound. When a type is missing, its
            // rule is simply left out and the rest of the console policy still applies.
            var osEncodingType = Type.GetType("System.Text.OSEncoding, System.Console");
            if (osEncodingType is not null)
            {
                // The binding starts from Accessibility.None, so only the overloads listed here
                // can be called on this encoding. Each one is matched by its exact parameter list.
                // An overload that is not listed, or whose signature changes, stays blocked.
                builder = builder.Allow(new TypeBinding(osEncodingType, Accessibility.None)
                                        .WithMethod("GetByteCount", [typeof(char[]), typeof(int), typeof(int)], Accessibility.PublicMembersVisible)
                                        .WithMethod("GetByteCount", [typeof(string)], Accessibility.PublicMembersVisible)
                                        .WithMethod("GetBytes", [typeof(string), typeof(int), typeof(int), typeof(byte[]), typeof(int)], Accessibility.PublicMembersVisible)
                                        .WithMethod("GetBytes", [typeof(char[]), typeof(int), typeof(int), typeof(byte[]), typeof(int)], Accessibility.PublicMembersVisible)
                                        .WithMethod("GetCharCount", [typeof(byte[])], Accessibility.AllMembersVisible)
                                        .WithMethod("GetCharCount", [typeof(byte[]), typeof(int), typeof(int)], Accessibility.AllMembersVisible)
                                        .WithMethod("GetCharCount", [typeof(ReadOnlySpan<byte>)], Accessibility.AllMembersVisible)
                                        .WithMethod("GetChars", [typeof(byte[])], Accessibility.AllMembersVisible)
                                        .WithMethod("GetChars", [typeof(byte[]), typeof(int), typeof(int)], Accessibility.AllMembersVisible)
                                        .WithMethod("GetChars", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int)], Accessibility.AllMembersVisible)
                                        .WithMethod("GetMaxByteCount", Accessibility.PublicMembersVisible)
                                        .WithMethod("GetMaxCharCount", Accessibility.PublicMembersVisible)
                                        .WithMethod("get_EncodingName", Accessibility.PublicMembersVisible)
                                        .WithMethod("GetEncoder", Accessibility.PublicMembersVisible)
                                        .WithMethod("GetDecoder", Accessibility.PublicMembersVisible));
            }

            // The encoder returned by GetEncoder on the OS encoding can only be used by scripts if
            // its own methods are allowed here too. Without this block, the GetEncoder call would
            // succeed but the encoder it returns could not be used.
            var osEncoderType = Type.GetType("System.Text.OSEncoder, System.Console");
            if (osEncoderType is not null)
            {
                builder = builder.Allow(new TypeBinding(osEncoderType, Accessibility.None)
                                        .WithMethod("Reset", Accessibility.PublicMembersVisible)
                                        .WithMethod("GetByteCount", [typeof(char[]), typeof(int), typeof(int), typeof(bool)], Accessibility.PublicMembersVisible)
                                        .WithMethod("GetBytes", [typeof(char[]), typeof(int), typeof(int), typeof(byte[]), typeof(int), typeof(bool)], Accessibility.PublicMembersVisible)
                                        .WithMethod("Convert", [typeof(char[]), typeof(int), typeof(int), typeof(byte[]), typeof(int), typeof(int), typeof(bool), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool).MakeByRefType()], Accessibility.PublicMembersVisible));
            }

            // This mirrors the encoder block for the decoder side. Its Convert and GetChars
            // overloads are listed one by one for the same reason.
            var dbcsDecoderType = Type.GetType("System.Text.DecoderDBCS, System.Console");
            if (dbcsDecoderType is not null)
            {

                builder = builder.Allow(new TypeBinding(dbcsDecoderType, Accessibility.None)
                                        .WithMethod("Reset", Accessibility.PublicMembersVisible)
                                        .WithMethod("GetCharCount", [typeof(byte[]), typeof(int), typeof(int)], Accessibility.PublicMembersVisible)
                                        .WithMethod("GetCharCount", [typeof(byte[]), typeof(int), typeof(int), typeof(bool)], Accessibility.PublicMembersVisible)
                                        .WithMethod("GetChars", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int)], Accessibility.PublicMembersVisible)
                                        .WithMethod("GetChars", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int), typeof(bool)], Accessibility.PublicMembersVisible)
                                        .WithMethod("Convert", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int), typeof(int), typeof(bool), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool).MakeByRefType()], Accessibility.PublicMembersVisible));
            }

            // The builder is reassigned at each step, so every optional block adds to the rules
            // set above it. Returning any earlier value would drop the bindings made after it.
            return builder;
        }
        /// <summary>
        /// This allows the whole assembly rather than single types. Any type it contains is
        /// therefore reachable from scripts, including types added to it later.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedSystemDiagnosticsDiagnosticSource(CasPolicyBuilder builder)
        {
            return builder.Allow(new AssemblyBinding(Assembly.Load("System.Diagnostics.DiagnosticSource"), Accessibility.AllMembersVisible));
        }
        /// <summary>
        /// All four query assemblies are allowed together, so the sequential, parallel, queryable
        /// and async query operators are all reachable. Assembly.Load throws if one of these
        /// assemblies cannot be loaded, and then no policy is built.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedSystemLinq(CasPolicyBuilder builder)
        {
            return builder.Allow(new AssemblyBinding(Assembly.Load("System.Linq"), Accessibility.AllMembersVisible))
                          .Allow(new AssemblyBinding(Assembly.Load("System.Linq.Parallel"), Accessibility.AllMembersVisible))
                          .Allow(new AssemblyBinding(Assembly.Load("System.Linq.Queryable"), Accessibility.AllMembersVisible))
                          .Allow(new AssemblyBinding(Assembly.Load("System.Linq.AsyncEnumerable"), Accessibility.AllMembersVisible));
        }
        /// <summary>
        /// Only the colour and point value types and their converters are allowed. Other drawing
        /// types remain blocked.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedSystemDrawing(CasPolicyBuilder builder)
        {
            return builder.Allow(new TypeBinding(typeof(System.Drawing.Color), Accessibility.AllMembersVisible))
                          .Allow(new TypeBinding(typeof(System.Drawing.ColorConverter), Accessibility.AllMembersVisible))
                          .Allow(new TypeBinding(typeof(System.Drawing.Point), Accessibility.AllMembersVisible))
                          .Allow(new TypeBinding(typeof(System.Drawing.PointF), Accessibility.AllMembersVisible))
                          .Allow(new TypeBinding(typeof(System.Drawing.PointConverter), Accessibility.AllMembersVisible));
        }
        /// <summary>
        /// As with the diagnostics assembly, every type in this assembly becomes available,
        /// including the observable collections.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedSystemObjectModel(CasPolicyBuilder builder)
        {
            return builder.Allow(new AssemblyBinding(Assembly.Load("System.ObjectModel"), Accessibility.AllMembersVisible));
        }
    }
}
