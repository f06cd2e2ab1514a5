/*
 * Builds a CasCore sandbox policy that grants access to expression-tree types and to the runtime's
 * reflection types, while the same bindings withhold the members that would run code or read and
 * write values. Each method takes a CasPolicyBuilder, chains Allow calls onto it and returns the
 * result, so callers can compose them in any order with other policy helpers. Internal runtime
 * types that cannot be written with typeof are looked up by name with Type.GetType. Exclusions are
 * made with Where predicates on member names, so every overload sharing an excluded name is left
 * out.
 */
using DouglasDwyer.CasCore;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;

namespace CitizenFX.Host.Security
{
	public static partial class SecurityPolicy
	{
		/// <summary>
		/// Lets sandboxed code build, inspect and visit expression trees. LambdaExpression and
		/// Expression&lt;T&gt; are bound without any member named Compile, so their bindings do not
		/// offer a way to turn a tree into a callable delegate. Most types are bound at
		/// Accessibility.Protected; PropertyExpression is bound at Accessibility.Public instead.
		/// </summary>
		public static CasPolicyBuilder WithSandboxedSystemLinqExpressions(CasPolicyBuilder builder)
		{
            // The list covers the public node types, their helper types (CatchBlock, SwitchCase,
            // ElementInit, the MemberBinding family), the ExpressionType, GotoExpressionKind and
            // MemberBindingType enums, and ExpressionVisitor with its dynamic variant. The three
            // string lookups name internal node classes from System.Linq.Expressions, and the
            // generic binding for ReadOnlyCollectionBuilder<> uses the open type so it applies to
            // any element type.
            return builder.Allow(new TypeBinding(typeof(BinaryExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(Expression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(BlockExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(CatchBlock), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(ConditionalExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(ConstantExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(DebugInfoExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(DefaultExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(ElementInit), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(ExpressionType), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(ExpressionVisitor), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(GotoExpressionKind), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(GotoExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(IndexExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(InvocationExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(LabelExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(LabelTarget), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(LambdaExpression), Accessibility.Protected).Where(x => x.Name != nameof(LambdaExpression.Compile)))
                .Allow(new TypeBinding(typeof(Expression<>), Accessibility.Protected).Where(x => x.Name != nameof(LambdaExpression.Compile)))
                .Allow(new TypeBinding(typeof(ListInitExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(LoopExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(MemberAssignment), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(MemberBindingType), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(MemberBinding), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(MemberExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(MemberInitExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(MemberListBinding), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(MemberMemberBinding), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(MethodCallExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(NewArrayExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(NewExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(ParameterExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(RuntimeVariablesExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(SwitchCase), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(SwitchExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(SymbolDocumentInfo), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(TryExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(TypeBinaryExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(UnaryExpression), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(DynamicExpressionVisitor), Accessibility.Protected))
                .Allow(new TypeBinding(typeof(DynamicExpression), Accessibility.Protected))
                .Allow(new TypeBinding(Type.GetType("System.Linq.Expressions.NewValueTypeExpression, System.Linq.Expressions"), Accessibility.Protected))
                .Allow(new TypeBinding(Type.GetType("System.Linq.Expressions.FieldExpression, System.Linq.Expressions"), Accessibility.Protected))
                .Allow(new TypeBinding(Type.GetType("System.Linq.Expressions.PropertyExpression, System.Linq.Expressions"), Accessibility.Public))
                .Allow(new TypeBinding(typeof(ReadOnlyCollectionBuilder<>), Accessibility.Protected));
        }

		/// <summary>
		/// Allows reflection over the runtime's concrete reflection classes for metadata inspection
		/// only. RuntimeType loses InvokeMember and CreateDelegate; the field info classes lose
		/// GetValue, SetValue and their Direct forms; RuntimeConstructorInfo loses Invoke;
		/// RuntimeMethodInfo loses Invoke and CreateDelegate; RuntimePropertyInfo loses GetValue
		/// and SetValue. RuntimeParameterInfo and RuntimeAssembly are bound with no exclusions.
		/// </summary>
		public static CasPolicyBuilder WithSandboxedRuntimeReflection(CasPolicyBuilder builder)
		{
            // SecurityException is allowed so sandboxed code can handle the exception type.
            // SZArrayHelper is bound at Accessibility.Private with its constructors filtered out,
            // and the array enumerator types are added alongside it. The final AssemblyBinding
            // grants the whole System.Core assembly at Accessibility.Protected rather than listing
            // its types one by one.
            return builder.Allow(new TypeBinding(typeof(SecurityException), Accessibility.Protected))
                .Allow(new TypeBinding(Type.GetType("System.RuntimeType"), Accessibility.Public).Where(x => x.Name != "InvokeMember" && x.Name != "CreateDelegate"))
                .Allow(new TypeBinding(Type.GetType("System.Reflection.RuntimeFieldInfo"), Accessibility.Public).Where(x => x.Name != "GetValue" && x.Name != "SetValue" && x.Name != "GetValueDirect" && x.Name != "SetValueDirect"))
                .Allow(new TypeBinding(Type.GetType("System.Reflection.RtFieldInfo"), Accessibility.Public).Where(x => x.Name != "GetValue" && x.Name != "SetValue" && x.Name != "GetValueDirect" && x.Name != "SetValueDirect"))
                .Allow(new TypeBinding(Type.GetType("System.Reflection.MdFieldInfo"), Accessibility.Public).Where(x => x.Name != "GetValue" && x.Name != "SetValue" && x.Name != "GetValueDirect" && x.Name != "SetValueDirect"))
                .Allow(new TypeBinding(Type.GetType("System.Reflection.RuntimeConstructorInfo"), Accessibility.Public).Where(x => x.Name != "Invoke"))
                .Allow(new TypeBinding(Type.GetType("System.Reflection.RuntimeMethodInfo"), Accessibility.Public).Where(x => x.Name != "Invoke" && x.Name != "CreateDelegate"))
                .Allow(new TypeBinding(Type.GetType("System.Reflection.RuntimePropertyInfo"), Accessibility.Public).Where(x => x.Name != "GetValue" && x.Name != "SetValue"))
                .Allow(new TypeBinding(Type.GetType("System.Reflection.RuntimeParameterInfo"), Accessibility.Public))
                .Allow(new TypeBinding(Type.GetType("System.SZArrayHelper"), Accessibility.Private).Where(x => x is not System.Reflection.ConstructorInfo))
                .Allow(new TypeBinding(Type.GetType("System.SZGenericArrayEnumeratorBase"), Accessibility.Public))
                .Allow(new TypeBinding(Type.GetType("System.ArrayEnumerator"), Accessibility.Public))
                .Allow(new TypeBinding(Type.GetType("System.SZGenericArrayEnumerator`1"), Accessibility.Public))
                .Allow(new TypeBinding(Type.GetType("System.Reflection.RuntimeAssembly"), Accessibility.Public))
                .Allow(new AssemblyBinding(Assembly.Load("System.Core"), Accessibility.Protected));
        }
	}
}
