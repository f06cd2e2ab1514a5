/*
 * Logs each sandbox violation at info level, naming the calling assembly, the restricted member
 * and its declaring type.
 */
using DouglasDwyer.CasCore;
using System.Reflection;

namespace CitizenFX.Host.Security;

internal class DebugViolationHandler: ICasViolationHandler
{
	public void OnViolation(Assembly caller, MemberInfo member)
	{
		Host.NativeApi.Log( $"Assembly {caller} tried to call restricted {member} of {member.DeclaringType}", Base.NativeApi.LogLevel.LL_Info );
	}
}
