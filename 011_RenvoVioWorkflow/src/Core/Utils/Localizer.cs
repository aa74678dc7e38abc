/*
 * Resolves localized names by asking an ordered list of localization providers, and offers fluent
 * loaders that return a new Localizer with a scheme's or a process's provider added.
 * GetTranslation walks the providers in order, takes the first non-default translation and
 * otherwise falls back to the first default one. GetLocalizedName falls back further to the raw
 * name. Loaders that read schemes or processes need a runtime, which only the runtime constructors
 * or FromRuntime supply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Utils;

public class Localizer
{
    /// <summary>
    /// Null when the Localizer is built from providers alone; the scheme and process loaders then
    /// throw.
    /// </summary>
    private readonly WorkflowRuntime _runtime;
    
    private readonly ILocalizationProvider[] _sources;
    public string this[string name, LocalizeType type, CultureInfo culture = null] => GetLocalizedName(name, type, culture);

    public Localizer(WorkflowRuntime runtime)
    {
        _runtime = runtime;
        // The runtime's external provider, if it has one, becomes the only source.
        _sources = _runtime.ExternalLocalization != null ? new []{_runtime.ExternalLocalization} : Array.Empty<ILocalizationProvider>();
    }

    public Localizer(params ILocalizationProvider[] sources)
    {
        // Copied so that later changes to the caller's array do not affect lookups.
        _sources = sources.ToArray();
    }
    
    private Localizer(WorkflowRuntime runtime, IEnumerable<ILocalizationProvider> sources)
    {
        _runtime = runtime;
        _sources = sources.ToArray();
    }
    
    /// <summary>
    /// Get localized name for any element with current culture.
    /// </summary>
    /// <param name="name">Element name</param>
    /// <param name="type">Element type</param>
    /// <param name="culture">Current culture</param>
    /// <returns>Localized name for element.</returns>
    public string? GetLocalizedName(string name, LocalizeType type,
        CultureInfo? culture = null)
    {
        return GetTranslation(name, type, culture)?.Value ?? name;
    }

    /// <summary>
    /// Get localized name for any element with current culture.
    /// </summary>
    /// <param name="name">Element name</param>
    /// <param name="type">Element type</param>
    /// <param name="culture">Current culture</param>
    /// <returns>Localized name for element.</returns>
    public Translation? GetTranslation(string name, LocalizeType type,
        CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        
        var defaultsTranslations = new List<Translation>();

        // Providers are queried lazily, so the ones after the first non-default hit are never
        // asked. With sources [scheme, external], where scheme returns a default translation and
        // external a non-default one, external's translation wins; if both were default, scheme's
        // would be returned.
        foreach (var translation in _sources.Select(source => source.Get(name, type, culture)))
        {
            if (translation == null) continue;

            if (!translation.IsDefault)
            {
                return translation;
            }
            
            defaultsTranslations.Add(translation);
        }
        
        return defaultsTranslations.FirstOrDefault();
    }

    /*
     *  LOADERS AREA. Fluent API support.
     * 
     */
    
    public Localizer FromScheme(string schemeCode, bool isAppend = false)
    {
        // Blocks the calling thread until the async loader completes; failures arrive wrapped in
        // AggregateException.
        return FromSchemeAsync(schemeCode, isAppend).Result;
    }
    
    public Localizer FromScheme(string schemeCode, string? tenantId, bool isAppend = false)
    {
        return FromSchemeAsync(schemeCode, tenantId, isAppend).Result;
    }
    
    public Localizer FromScheme(Guid schemeId, bool isAppend = false)
    {
        return FromSchemeAsync(schemeId, isAppend).Result;
    }
    
    public Localizer FromProcess(Guid processId, bool isAppend = false)
    { 
        return FromProcessAsync(processId, isAppend).Result;
    }
    
    public Localizer FromRuntime(WorkflowRuntime runtime, bool isAppend = false)
    {
        // If the runtime has no external provider, or that provider is already listed, the sources
        // stay as they are but the new runtime is still bound.
        IEnumerable<ILocalizationProvider> range = runtime.ExternalLocalization == null ||  _sources.Contains(runtime.ExternalLocalization) ? _sources : GetRange(runtime.ExternalLocalization, isAppend);

        return new Localizer(runtime, range);
    }
    
    /* ASYNC VERSIONS */
    
    public async Task<Localizer> FromSchemeAsync(string schemeCode, bool isAppend = false)
    {
        return await FromSchemeAsync(schemeCode, null, isAppend).ConfigureAwait(false);
    }
        
    public async Task<Localizer> FromSchemeAsync(string schemeCode, string? tenantId, bool isAppend = false)
    {
        CheckRuntimeExists();
        var schema = await _runtime.Builder.GetProcessSchemeAsync(schemeCode, tenantId).ConfigureAwait(false);

        // A new Localizer is returned, and this instance keeps its own sources.
        return new Localizer(_runtime, GetRange(schema.Localization, isAppend));
    }
    
    public async Task<Localizer> FromSchemeAsync(Guid schemeId, bool isAppend = false)
    {
        CheckRuntimeExists();
        var schema = await _runtime.Builder.GetProcessSchemeAsync(schemeId).ConfigureAwait(false);
        return new Localizer(_runtime, GetRange(schema.Localization, isAppend));
    }
    
    public async Task<Localizer> FromProcessAsync(Guid processId, bool isAppend = false)
    { 
        CheckRuntimeExists();
        var process = await _runtime.Builder.GetProcessInstanceAsync(processId).ConfigureAwait(false);
        return new Localizer(_runtime, GetRange(process.ProcessScheme.Localization, isAppend));
    }

    private void CheckRuntimeExists()
    {
        if (_runtime == null!)
        {
            throw new ArgumentNullException("Runtime is required for Scheme or Process binds! Bind runtime before.");
        }
    }

    /// <summary>
    /// Prepending puts the added provider first, so its non-default translations take priority;
    /// appending makes it the last one consulted.
    /// </summary>
    private IEnumerable<ILocalizationProvider> GetRange(ILocalizationProvider added, bool isAppend) => isAppend ? _sources.Append(added) : _sources.Prepend(added);
    
}
