/*
 * Assembles the default sandbox policy by passing one CasPolicyBuilder through a fixed series of
 * SecurityPolicy helpers for collections, LINQ, threading, serialization, cryptography, data, IO
 * and networking. It then hands the same builder back to the caller.
 */
using DouglasDwyer.CasCore;
using System.IO.Compression;
using System.Net.Http;
using System.Security;

namespace CitizenFX.Host.Security
{
    public static partial class SecurityPolicy
    {
        /// <summary>
        /// Returns the caller's own builder rather than a new one, so the result can be chained or
        /// ignored.
        /// </summary>
        public static CasPolicyBuilder WithDefaultSandbox(CasPolicyBuilder builder)
        {
            // Each helper gets the same instance in the order listed, and anything it returns is
            // discarded, so a helper affects the policy only by changing the builder.
            WithSandboxedSystemCollections(builder);
            WithSandboxedSystemComponentModelTypeConverter(builder);
            WithSandboxedSystemConsole(builder);
            WithSandboxedSystemDiagnosticsDiagnosticSource(builder);
            WithSandboxedSystemLinq(builder);
            WithSandboxedSystemDrawing(builder);
            WithSandboxedCompression(builder);
            WithSandboxedFormats(builder);
            WithSandboxedUri(builder);
            WithSandboxedSystemObjectModel(builder);
            WithSandboxedSystem(builder);
            WithSandboxedSystemReflectionTypeExtensions(builder);
            WithSandboxedSystemRuntimeNumerics(builder);
            WithSandboxedSystemRuntimeSerializationFormatters(builder);
            WithSandboxedSystemTextJson(builder);
            WithSandboxedSystemXml(builder);
            WithSandboxedSystemTextRegularExpressions(builder);
            WithSandboxedSystemThreadingChannels(builder);
            WithSandboxedSystemThreading(builder);
            WithSandboxedSystemThreadingTasksDataflow(builder);
            WithSandboxedSystemThreadingTasksParallel(builder);
            WithSandboxedSystemLinqExpressions(builder);
            WithSandboxedRuntimeReflection(builder);
            WithSandboxedSystemCryptography(builder);
            WithSandboxedSystemData(builder);
            WithSandboxedSystemPipelines(builder);
            WithSandboxedMessagePack(builder);
            WithSandboxedAPI(builder);
            WithSandboxedIO(builder);
            WithSandboxedNetwork(builder);
            return builder;
        }
    }
}
