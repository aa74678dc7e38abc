/*
 * Activates a provider context from the stored builder and, when options were supplied, applies
 * those options on top of it. It returns a single handle whose disposal disposes both.
 */
#nullable enable

using System;
using RenvoVio.DataEngine;
using RenvoVio.DataEngine.Sql;

namespace RenvoVio.Workflow.Api.Sql;

internal class SqlConfiguration
{
    private readonly SqlOptions? _options;
    private readonly IProviderBuilder _builder;

    public SqlConfiguration(IProviderBuilder builder, SqlOptions? options = null)
    {
        _options = options;
        _builder = builder;
    }

    public IAsyncDisposable Use()
    {
        var providerContext = ProviderContext.Use(_builder);

        // Without options, the provider context alone is the returned handle.
        if (_options is null)
        {
            return providerContext;
        }

        var optionsRestorer = ProviderContext.Current.UseOptions(_options);
        return new DisposableCollection(optionsRestorer, providerContext);
    }
}
