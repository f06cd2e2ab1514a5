/*
 * Adds groups of allowed types, assemblies and methods to a CasCore policy builder, so that
 * sandboxed scripts can use format parsing, compression, URIs, the console, diagnostics, LINQ,
 * drawing primitives and the object model. Each method takes a CasPolicyBuilder, chains Allow
 * calls on it and returns the builder it ends with. The methods share no state and do not call one
 * another, so a caller picks which groups to add by passing the builder through the methods it
 * wants. Each binding names an Accessibility level. Some bindings are narrowed further by member
 * predicates or by explicit per-method grants.
 */
using DouglasDwyer.CasCore;
using System;
using System.Reflection;

namespace CitizenFX.Host.Security
{
	public static partial class SecurityPolicy
	{
		/// <summary>
		/// Grants the ASN.1 and tar format types to scripts, bound at Public accessibility. The tar
		/// members that extract an entry to a file or write an entry from a file, by path, stay closed.
		/// </summary>
		public static CasPolicyBuilder WithSandboxedFormats(CasPolicyBuilder builder)
		{
			// The TarEntry predicate filters by name alone, so every overload of ExtractToFile and
			// ExtractToFileAsync is excluded. The TarWriter predicate removes only the WriteEntry
			// and WriteEntryAsync overloads whose first parameter is a string. Overloads taking a
			// TarEntry stay allowed, and so do all members of TarWriter that are not methods.
			return builder
				.Allow(new TypeBinding(typeof(System.Formats.Asn1.Asn1Tag), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Asn1.AsnContentException), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Asn1.AsnEncodingRules), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Asn1.AsnDecoder), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Asn1.AsnReader), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Asn1.AsnReaderOptions), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Asn1.AsnWriter), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Asn1.TagClass), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Asn1.UniversalTagNumber), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.PosixTarEntry), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.V7TarEntry), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.TarEntry), Accessibility.Public).Where(x => x.Name != nameof(System.Formats.Tar.TarEntry.ExtractToFile) && x.Name != nameof(System.Formats.Tar.TarEntry.ExtractToFileAsync)))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.TarEntryFormat), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.UstarTarEntry), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.GnuTarEntry), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.PaxGlobalExtendedAttributesTarEntry), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.PaxTarEntry), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.TarEntryType), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.TarReader), Accessibility.Public))
				.Allow(new TypeBinding(typeof(System.Formats.Tar.TarWriter), Accessibility.Public)
					.Where(x => !(x is MethodInfo { Name: nameof(System.Formats.Tar.TarWriter.WriteEntry) or nameof(System.Formats.Tar.TarWriter.WriteEntryAsync) } method && method.GetParameters()[0].ParameterType == typeof(string))))
				;
		}

		/// <summary>
		/// Binds the Brotli, Deflate, GZip, ZLib and zip archive types, with their option and mode
		/// enums, all at Private. Only the types listed here are added; other types in
		/// System.IO.Compression get no binding from this method.
		/// </summary>
		public static CasPolicyBuilder WithSandboxedCompression(CasPolicyBuilder builder)
		{
			return builder
				// Types
				.Allow(new TypeBinding(typeof(System.IO.Compression.BrotliCompressionOptions), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.BrotliStream), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.BrotliDecoder), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.BrotliEncoder), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.ZipArchive), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.ZipArchiveEntry), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.ZipArchiveMode), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.DeflateStream), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.CompressionLevel), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.CompressionMode), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.GZipStream), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.ZLibCompressionOptions), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.ZLibCompressionStrategy), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.IO.Compression.ZLibStream), Accessibility.Private))
				;
		}

		/// <summary>
		/// Binds System.Uri, UriBuilder, UriParser and the Uri option and enum types at Private, so
		/// scripts can parse, build and format URIs.
		/// </summary>
		public static CasPolicyBuilder WithSandboxedUri(CasPolicyBuilder builder)
		{
			return builder
				// Types
				.Allow(new TypeBinding(typeof(System.Uri), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.UriBuilder), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.UriCreationOptions), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.UriKind), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.UriComponents), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.UriFormat), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.UriHostNameType), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.UriParser), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.UriPartial), Accessibility.Private))
				;
		}

		/// <summary>
		/// Binds the public console types at Private. It then adds restricted grants for internal
		/// console encoding types that are found at run time by name.
		/// </summary>
		public static CasPolicyBuilder WithSandboxedSystemConsole(CasPolicyBuilder builder)
		{
			// ConsoleStream and SyncTextReader are internal to System.Console, so they cannot be
			// named with typeof. They are found by assembly-qualified name and bound at Public.
			var result = builder
				// Types
				.Allow(new TypeBinding(typeof(System.Console), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.ConsoleColor), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.ConsoleCancelEventArgs), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.ConsoleCancelEventHandler), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.ConsoleSpecialKey), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.ConsoleKey), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.ConsoleKeyInfo), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.ConsoleModifiers), Accessibility.Private))
				.Allow(new TypeBinding(Type.GetType("System.IO.ConsoleStream, System.Console"), Accessibility.Public))
				.Allow(new TypeBinding(Type.GetType("System.IO.SyncTextReader, System.Console"), Accessibility.Public))
				;

			// Type.GetType returns null when the named type cannot be found. In that case the if
			// block is skipped and no OSEncoding binding is added.
			var osEncodingType = Type.GetType("System.Text.OSEncoding, System.Console");
			if (osEncodingType is not null)
			{
				// The binding starts at Accessibility.None, so only the methods listed after it
				// are opened. Overloads are told apart by their exact parameter type arrays. For
				// example, GetByteCount(string) and GetByteCount(char[], int, int) are two
				// separate grants. The GetCharCount and GetChars overloads are opened at Private,
				// while the rest are opened at Public.
				result = result.Allow(new TypeBinding(osEncodingType, Accessibility.None)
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
					.WithMethod("GetDecoder", Accessibility.Public)
					);
			}

			// Uses the same null-checked lookup as OSEncoding. The result is reassigned only when
			// the type is found.
			var osEncoderType = Type.GetType("System.Text.OSEncoder, System.Console");
			if (osEncoderType is not null)
			{
				// Convert's last three parameters are out parameters, so their types are written
				// with MakeByRefType (int&, int&, bool&) to match the method's real signature.
				result = result.Allow(new TypeBinding(osEncoderType, Accessibility.None)
					.WithMethod("Reset", Accessibility.Public)
					.WithMethod("GetByteCount", [typeof(char[]), typeof(int), typeof(int), typeof(bool)], Accessibility.Public)
					.WithMethod("GetBytes", [typeof(char[]), typeof(int), typeof(int), typeof(byte[]), typeof(int), typeof(bool)], Accessibility.Public)
					.WithMethod("Convert", [typeof(char[]), typeof(int), typeof(int), typeof(byte[]), typeof(int), typeof(int), typeof(bool), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool).MakeByRefType()], Accessibility.Public)
					);
			}

			// Uses the same optional lookup for the DBCS decoder. A missing type leaves result
			// unchanged.
			var decoderDBCSType = Type.GetType("System.Text.DecoderDBCS, System.Console");
			if (decoderDBCSType is not null)
			{
				// Mirrors the encoder grant on the decoding side. It opens Reset and the
				// byte-to-char GetCharCount, GetChars and Convert overloads, each with and without
				// the trailing flush flag, while everything else stays at None.
				result = result.Allow(new TypeBinding(decoderDBCSType, Accessibility.None)
					.WithMethod("Reset", Accessibility.Public)
					.WithMethod("GetCharCount", [typeof(byte[]), typeof(int), typeof(int)], Accessibility.Public)
					.WithMethod("GetCharCount", [typeof(byte[]), typeof(int), typeof(int), typeof(bool)], Accessibility.Public)
					.WithMethod("GetChars", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int)], Accessibility.Public)
					.WithMethod("GetChars", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int), typeof(bool)], Accessibility.Public)
					.WithMethod("Convert", [typeof(byte[]), typeof(int), typeof(int), typeof(char[]), typeof(int), typeof(int), typeof(bool), typeof(int).MakeByRefType(), typeof(int).MakeByRefType(), typeof(bool).MakeByRefType()], Accessibility.Public)
					);
			}

			// Depending on which of the three optional lookups succeeded, the result carries zero
			// to three of the optional bindings.
			return result;
		}

		public static CasPolicyBuilder WithSandboxedSystemDiagnosticsDiagnosticSource(CasPolicyBuilder builder)
		{
			// Binds the whole DiagnosticSource assembly at Private. It then adds separate type
			// bindings at None for DiagnosticListener and ActivityListener, so these two types get
			// their own entries with no accessibility granted.
			return builder
				// Assemblies
				.Allow(new AssemblyBinding(Assembly.Load("System.Diagnostics.DiagnosticSource"), Accessibility.Private))
				// Types
				.Allow(new TypeBinding(typeof(System.Diagnostics.DiagnosticListener), Accessibility.None))
				.Allow(new TypeBinding(typeof(System.Diagnostics.ActivityListener), Accessibility.None))
				;
		}

		public static CasPolicyBuilder WithSandboxedSystemLinq(CasPolicyBuilder builder)
		{
			// Assembly.Load by simple name throws when an assembly cannot be found. Each of these
			// four LINQ assemblies must therefore resolve at run time, or building the policy
			// fails before any binding here is added.
			return builder
				.Allow(new AssemblyBinding(Assembly.Load("System.Linq"), Accessibility.Private))
				.Allow(new AssemblyBinding(Assembly.Load("System.Linq.Parallel"), Accessibility.Private))
				.Allow(new AssemblyBinding(Assembly.Load("System.Linq.Queryable"), Accessibility.Private))
				.Allow(new AssemblyBinding(Assembly.Load("System.Linq.AsyncEnumerable"), Accessibility.Private))
				;
		}

		public static CasPolicyBuilder WithSandboxedSystemDrawing(CasPolicyBuilder builder)
		{
			// Binds the System.Drawing value types Color, Point, Size and Rectangle, their float
			// variants, and the Color and Point converters, all at Private.
			return builder
				// Types
				.Allow(new TypeBinding(typeof(System.Drawing.Color), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.Drawing.ColorConverter), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.Drawing.Point), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.Drawing.PointF), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.Drawing.PointConverter), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.Drawing.Size), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.Drawing.SizeF), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.Drawing.Rectangle), Accessibility.Private))
				.Allow(new TypeBinding(typeof(System.Drawing.RectangleF), Accessibility.Private))
				;
		}

		public static CasPolicyBuilder WithSandboxedSystemObjectModel(CasPolicyBuilder builder)
		{
			// Grants the whole System.ObjectModel assembly at Private with a single assembly
			// binding instead of type-by-type bindings.
			return builder
				.Allow(new AssemblyBinding(Assembly.Load("System.ObjectModel"), Accessibility.Private))
				;
		}
	}
}
