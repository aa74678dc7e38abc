/*
 * Groups disposables so one scope can release them together. Async-capable items are released
 * first, then the rest, each group in the order given. Dispose blocks on that same path.
 */
#nullable enable

using System;
using System.Linq;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Api.Sql;

internal class DisposableCollection : IDisposable, IAsyncDisposable
{
    private readonly System.Collections.Generic.List<IDisposable> _disposables = [];
    private readonly System.Collections.Generic.List<IAsyncDisposable> _asyncDisposables = [];

    public DisposableCollection(params IDisposable[] disposables)
    {
        foreach (var disposable in disposables)
        {
            // Items implementing both interfaces go only into the async list, so each is released
            // once, asynchronously.
            if (disposable is IAsyncDisposable asyncDisposable)
            {
                _asyncDisposables.Add(asyncDisposable);
            }
            else
            {
                _disposables.Add(disposable);
            }
        }
    }

    public void Dispose()
    {
        DisposeAsync().AsTask().Wait();
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncInternal();
        GC.SuppressFinalize(this);
    }

    private async ValueTask DisposeAsyncInternal()
    {
        // Iterating a copy allows removal inside the loop. Removing each released item means a
        // repeated call skips it.
        foreach (var disposable in _asyncDisposables.ToList())
        {
            await disposable.DisposeAsync();
            _asyncDisposables.Remove(disposable);
        }

        foreach (var disposable in _disposables.ToList())
        {
            disposable.Dispose();
            _disposables.Remove(disposable);
        }
    }
}
