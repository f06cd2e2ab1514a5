/*
 * Grants sandboxed code access to a fixed set of CitizenFX base API types through a CasCore policy
 * builder. Each type is opened at public accessibility, except INativeStruct, which is opened at
 * protected accessibility.
 */
using DouglasDwyer.CasCore;
using CitizenFX.Base;
using CitizenFX.Base.Data;
using CitizenFX.Base.Serialization;

namespace CitizenFX.Host.Security
{
    public static partial class SecurityPolicy
    {

        /// <summary>
        /// Extends the caller's builder and returns the result of the Allow chain, so further
        /// builder calls can be chained onto it.
        /// </summary>
        public static CasPolicyBuilder WithSandboxedAPI(CasPolicyBuilder builder)
        {
            // Each Allow adds one TypeBinding that pairs a type with the accessibility level
            // granted for it. Any type not listed here gets no grant from this method.
            return builder
                .Allow(new TypeBinding(typeof(BaseEntrypoint), Accessibility.Public))
                .Allow(new TypeBinding(typeof(ConstBuffer), Accessibility.Public))
                .Allow(new TypeBinding(typeof(ResMetaType), Accessibility.Public))
                .Allow(new TypeBinding(typeof(INativeStruct), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(NativeApi), Accessibility.Public))
                .Allow(new TypeBinding(typeof(ReinterpretCastUtils), Accessibility.Public))
                .Allow(new TypeBinding(typeof(CitizenMessagePackExtensionTypeCode), Accessibility.Public))
                .Allow(new TypeBinding(typeof(MessagePackCitizenPrimitives), Accessibility.Public))
                .Allow(new TypeBinding(typeof(ObjectArg), Accessibility.Public))
                .Allow(new TypeBinding(typeof(StringArg), Accessibility.Public))
                .Allow(new TypeBinding(typeof(StringRes), Accessibility.Public))
                .Allow(new TypeBinding(typeof(Vector3Res), Accessibility.Public))
                .Allow(new TypeBinding(typeof(AssemblyHelper), Accessibility.Public));
        }
    }
}
