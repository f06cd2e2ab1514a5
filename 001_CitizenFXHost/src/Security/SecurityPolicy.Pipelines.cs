/*
 * Adds allow rules for public members of System.IO.Pipelines types to a CasCore policy builder, as
 * one part of the partial SecurityPolicy class.
 */
using DouglasDwyer.CasCore;

namespace CitizenFX.Host.Security;

public static partial class SecurityPolicy
{
    /// <summary>
    /// The builder is an ordinary parameter, not an extension receiver, so callers pass it in
    /// explicitly and keep chaining on whatever value comes back.
    /// </summary>
    public static CasPolicyBuilder WithSandboxedSystemPipelines(CasPolicyBuilder builder)
    {
        // Each of the eleven listed types gets a binding at public accessibility. Any pipeline
        // type not listed here gets no rule from this method.
        return builder.Allow(new TypeBinding(typeof(System.IO.Pipelines.FlushResult), Accessibility.Public))
            .Allow(new TypeBinding(typeof(System.IO.Pipelines.IDuplexPipe), Accessibility.Public))
            .Allow(new TypeBinding(typeof(System.IO.Pipelines.Pipe), Accessibility.Public))
            .Allow(new TypeBinding(typeof(System.IO.Pipelines.PipeOptions), Accessibility.Public))
            .Allow(new TypeBinding(typeof(System.IO.Pipelines.PipeReader), Accessibility.Public))
            .Allow(new TypeBinding(typeof(System.IO.Pipelines.PipeScheduler), Accessibility.Public))
            .Allow(new TypeBinding(typeof(System.IO.Pipelines.PipeWriter), Accessibility.Public))
            .Allow(new TypeBinding(typeof(System.IO.Pipelines.ReadResult), Accessibility.Public))
            .Allow(new TypeBinding(typeof(System.IO.Pipelines.StreamPipeExtensions), Accessibility.Public))
            .Allow(new TypeBinding(typeof(System.IO.Pipelines.StreamPipeReaderOptions), Accessibility.Public))
            .Allow(new TypeBinding(typeof(System.IO.Pipelines.StreamPipeWriterOptions), Accessibility.Public));
    }
}
