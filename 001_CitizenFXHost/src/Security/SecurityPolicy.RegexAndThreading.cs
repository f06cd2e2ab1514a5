/*
 * Each method adds grants to the CasPolicyBuilder it is given and returns that same builder, so
 * calls can be chained before Build. Two kinds of grant are used. An AssemblyBinding opens every
 * type an assembly defines or forwards. A TypeBinding opens one type's members up to the stated
 * Accessibility. CasPolicy looks a member up by its declaring type, reduced to the generic
 * definition, so typeof(Task<>) covers Task<int> and Task<string> alike. The methods share no
 * state and may run in any order; adding the same grant twice only adds a duplicate binding.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DouglasDwyer.CasCore;

namespace CitizenFX.Host.Security;

public static partial class SecurityPolicy
{
    /// <summary>
    /// Allows regular expressions.
    /// </summary>
    public static CasPolicyBuilder WithSandboxedSystemTextRegularExpressions(CasPolicyBuilder builder)
    {
        // Assembly.Load resolves the assembly by simple name each time this runs and throws if it
        // cannot be found. Protected opens public and protected members of every type the assembly
        // defines or forwards.
        return builder
            .Allow(new AssemblyBinding(Assembly.Load("System.Text.RegularExpressions"), Accessibility.Protected));
    }

    /// <summary>
    /// Allows channels.
    /// </summary>
    public static CasPolicyBuilder WithSandboxedSystemThreadingChannels(CasPolicyBuilder builder)
    {
        // A whole-assembly grant, as above: channels, their readers, writers and options all fall
        // under one binding, with no per-type list to maintain.
        return builder
            .Allow(new AssemblyBinding(Assembly.Load("System.Threading.Channels"), Accessibility.Protected));
    }

    /// <summary>
    /// Allows tasks, the async method builders, cancellation, locks and Interlocked. Threads are
    /// not granted: scripts run on the host's thread and use tasks.
    /// </summary>
    public static CasPolicyBuilder WithSandboxedSystemThreading(CasPolicyBuilder builder)
    {
        // The C# compiler emits calls on the async method builders, IAsyncStateMachine and the
        // awaiter types for every async method and every await, so dropping any of them makes
        // ordinary async script code report violations. Members are matched by declaring type: on
        // a Task<int>, Result is declared on Task<> but Wait on Task, so both bindings are needed.
        // TaskScheduler and the two exceptions are bound at Protected so that their protected
        // members are open too.
        return builder
            .Allow(new TypeBinding(typeof(Task), Accessibility.Public))
            .Allow(new TypeBinding(typeof(Task<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ValueTask), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ValueTask<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(TaskCompletionSource), Accessibility.Public))
            .Allow(new TypeBinding(typeof(TaskCompletionSource<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(TaskFactory), Accessibility.Public))
            .Allow(new TypeBinding(typeof(TaskFactory<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(TaskScheduler), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(TaskStatus), Accessibility.Public))
            .Allow(new TypeBinding(typeof(TaskCanceledException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(OperationCanceledException), Accessibility.Protected))
            .Allow(new TypeBinding(typeof(TaskAsyncEnumerableExtensions), Accessibility.Public))
            .Allow(new TypeBinding(typeof(IAsyncStateMachine), Accessibility.Public))
            .Allow(new TypeBinding(typeof(AsyncTaskMethodBuilder), Accessibility.Public))
            .Allow(new TypeBinding(typeof(AsyncTaskMethodBuilder<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(AsyncValueTaskMethodBuilder), Accessibility.Public))
            .Allow(new TypeBinding(typeof(AsyncValueTaskMethodBuilder<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(AsyncVoidMethodBuilder), Accessibility.Public))
            .Allow(new TypeBinding(typeof(AsyncIteratorMethodBuilder), Accessibility.Public))
            .Allow(new TypeBinding(typeof(TaskAwaiter), Accessibility.Public))
            .Allow(new TypeBinding(typeof(TaskAwaiter<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ValueTaskAwaiter), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ValueTaskAwaiter<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ConfiguredTaskAwaitable), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ConfiguredTaskAwaitable<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ConfiguredTaskAwaitable<>.ConfiguredTaskAwaiter), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ConfiguredValueTaskAwaitable), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ConfiguredValueTaskAwaitable<>), Accessibility.Public))
            .Allow(new TypeBinding(typeof(YieldAwaitable), Accessibility.Public))
            .Allow(new TypeBinding(typeof(YieldAwaitable.YieldAwaiter), Accessibility.Public))
            .Allow(new TypeBinding(typeof(CancellationToken), Accessibility.Public))
            .Allow(new TypeBinding(typeof(CancellationTokenSource), Accessibility.Public))
            .Allow(new TypeBinding(typeof(CancellationTokenRegistration), Accessibility.Public))
            .Allow(new TypeBinding(typeof(Monitor), Accessibility.Public))
            .Allow(new TypeBinding(typeof(Lock), Accessibility.Public))
            .Allow(new TypeBinding(typeof(Lock.Scope), Accessibility.Public))
            .Allow(new TypeBinding(typeof(SemaphoreSlim), Accessibility.Public))
            .Allow(new TypeBinding(typeof(Interlocked), Accessibility.Public))
            .Allow(new TypeBinding(typeof(Volatile), Accessibility.Public))
            .Allow(new TypeBinding(typeof(LazyInitializer), Accessibility.Public))
            .Allow(new TypeBinding(typeof(AsyncLocal<>), Accessibility.Public));
    }

    /// <summary>
    /// Allows dataflow blocks.
    /// </summary>
    public static CasPolicyBuilder WithSandboxedSystemThreadingTasksDataflow(CasPolicyBuilder builder)
    {
        // A whole-assembly grant: every dataflow block type and its options are opened, with
        // protected members included.
        return builder
            .Allow(new AssemblyBinding(Assembly.Load("System.Threading.Tasks.Dataflow"), Accessibility.Protected));
    }

    /// <summary>
    /// Allows the data-parallel loops of Parallel.
    /// </summary>
    public static CasPolicyBuilder WithSandboxedSystemThreadingTasksParallel(CasPolicyBuilder builder)
    {
        // Only these four types are bound, at Public. A token for ParallelOptions comes from
        // CancellationTokenSource, which WithSandboxedSystemThreading grants.
        return builder
            .Allow(new TypeBinding(typeof(Parallel), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ParallelOptions), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ParallelLoopState), Accessibility.Public))
            .Allow(new TypeBinding(typeof(ParallelLoopResult), Accessibility.Public));
    }
}
