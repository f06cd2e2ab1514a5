// Types the host's sandbox policy grants to scripts by name. Nothing in the hosts calls a member
// of them, so they are declared here without members.

namespace CitizenFX.Base
{
    public enum ResMetaType { }

    public interface INativeStruct { }

    public static class ReinterpretCastUtils { }

    public static class AssemblyHelper { }
}

namespace CitizenFX.Base.Data
{
    public struct ObjectArg { }

    public struct StringArg { }

    public struct StringRes { }

    public struct Vector3Res { }
}

namespace CitizenFX.Base.Serialization
{
    public enum CitizenMessagePackExtensionTypeCode { }

    public static class MessagePackCitizenPrimitives { }
}
