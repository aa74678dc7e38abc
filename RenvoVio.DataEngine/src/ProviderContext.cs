using RenvoVio.DataEngine.Sql;

namespace RenvoVio.DataEngine;

/// <summary>
/// The provider the statements of the current async flow run on, with its options and open
/// transaction. Scopes nest: disposing one brings back the context that was current before it.
/// </summary>
public sealed class ProviderContext
{
    private static readonly AsyncLocal<ProviderContext?> CurrentContext = new();

    private ProviderContext(IProviderBuilder builder)
    {
        Builder = builder;
    }

    /// <summary>
    /// Throws when no context is in use, since no statement can run without a provider.
    /// </summary>
    public static ProviderContext Current =>
        CurrentContext.Value ?? throw new InvalidOperationException("No provider context is in use; open one with ProviderContext.Use.");

    public IProviderBuilder Builder { get; }

    public string Name => Builder.Name;

    public SqlOptions Options { get; private set; } = new();

    internal Transaction? Transaction { get; set; }

    /// <summary>
    /// Makes a new context for the builder current until the result is disposed. The result is not
    /// an async method's work, so the change stays in the caller's flow.
    /// </summary>
    public static Scope Use(IProviderBuilder builder)
    {
        var scope = new Scope(CurrentContext.Value, new ProviderContext(builder));
        CurrentContext.Value = scope.Context;
        return scope;
    }

    /// <summary>
    /// Replaces the options of this context until the result is disposed.
    /// </summary>
    public IDisposable UseOptions(SqlOptions options)
    {
        var previous = Options;
        Options = options;
        return new OptionsRestorer(this, previous);
    }

    public sealed class Scope : IDisposable, IAsyncDisposable
    {
        private readonly ProviderContext? _previous;
        private bool _disposed;

        internal Scope(ProviderContext? previous, ProviderContext context)
        {
            _previous = previous;
            Context = context;
        }

        internal ProviderContext Context { get; }

        /// <summary>
        /// A transaction left open by the scope is rolled back with it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            Context.Transaction?.Dispose();
            CurrentContext.Value = _previous;
        }

        /// <summary>
        /// Not an async method on purpose: the restored context must stay set in the caller's flow.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }

    private sealed class OptionsRestorer(ProviderContext context, SqlOptions previous) : IDisposable
    {
        public void Dispose()
        {
            context.Options = previous;
        }
    }
}
