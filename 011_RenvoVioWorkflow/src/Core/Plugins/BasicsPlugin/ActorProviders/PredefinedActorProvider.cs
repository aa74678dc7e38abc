/*
 * Keeps an in-memory map from scheme code to a set of actor strings, with every public method
 * serialized by one lock object. Readers get copied lists, so callers never hold the live sets.
 * Writers either replace sets wholesale or merge into and subtract from them. The private helpers
 * take no lock and rely on being called from inside one.
 */
using System.Collections.Generic;
using System.Linq;
using RenvoVio.Workflow.Plugins;
using RenvoVio.Workflow.Plugins.Fakes;

namespace RenvoVio.Workflow.Core.Plugins.BasicsPlugin.ActorProviders;

internal class PredefinedActorProvider : IActorProvider
{
    private readonly object _locker = new();
    /// <summary>
    /// Sets dedupe actors, so adding the same actor twice keeps one copy; a null scheme code throws
    /// from the dictionary.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _actors = new();

    public IEnumerable<KeyValuePair<string, IEnumerable<string>>> GetAllActors()
    {
        lock (_locker)
        {
            var result =
                new List<KeyValuePair<string, IEnumerable<string>>>(_actors
                    .Count);
            // Each set is copied into a new list so the result stays valid after later changes to
            // the provider.
            foreach (var kvp in _actors)
            {
                var schemeCode = kvp.Key;
                var actors = kvp.Value;
                result.Add(new KeyValuePair<string, IEnumerable<string>>(schemeCode,
                    new List<string>(actors)));
            }

            return result;
        }
    }

    public void SetAllActors(IEnumerable<KeyValuePair<string, IEnumerable<string>>> schemeActorsPairs)
    {
        lock (_locker)
        {
            // Clearing first means schemes absent from the input are dropped, unlike
            // UnionAllActors, which keeps them.
            _actors.Clear();
            foreach (var kvp in schemeActorsPairs)
            {
                var schemeCode = kvp.Key;
                var actors = kvp.Value;

                _actors[schemeCode] = new HashSet<string>(actors);
            }
        }
    }

    public void UnionAllActors(IEnumerable<KeyValuePair<string, IEnumerable<string>>> schemeActorsPairs)
    {
        lock (_locker)
        {
            foreach (var kvp in schemeActorsPairs)
            {
                var schemeCode = kvp.Key;
                var actors = kvp.Value;
                // AddActors takes the same lock again; the monitor is reentrant on the same
                // thread, so this nested call does not deadlock.
                AddActors(schemeCode, actors);
            }
        }
    }

    public IEnumerable<string> GetActors(string schemeCode)
    {
        lock (_locker)
        {
            if (!IsSchemeExist(schemeCode))
            {
                // An unknown scheme yields an empty sequence rather than throwing.
                return [];
            }
            return new List<string>(_actors[schemeCode]);
        }
    }

    public void SetActors(string schemeCode, IEnumerable<string> actors)
    {
        lock (_locker)
        {
            _actors[schemeCode] = new HashSet<string>(actors);
        }
    }

    public void AddActor(string schemeCode, string actor)
    {
        lock (_locker)
        {
            CreateSchemeIfNotExist(schemeCode);
            _actors[schemeCode].Add(actor);
        }
    }

    public void AddActors(string schemeCode, IEnumerable<string> actors)
    {
        lock (_locker)
        {
            CreateSchemeIfNotExist(schemeCode);
            _actors[schemeCode].UnionWith(actors);
        }
    }

    public void RemoveActor(string schemeCode, string actor)
    {
        lock (_locker)
        {
            if (IsSchemeExist(schemeCode))
            {
                // Removing the last actor leaves an empty set under the scheme, so the scheme
                // still counts as existing.
                _actors[schemeCode].Remove(actor);
            }
        }
    }

    public void RemoveActors(string schemeCode, IEnumerable<string> actors)
    {
        lock (_locker)
        {
            if (IsSchemeExist(schemeCode))
            {
                _actors[schemeCode].ExceptWith(actors);
            }
        }
    }

    public bool IsActorExist(string schemeCode, string actor)
    {
        lock (_locker)
        {
            if (!IsSchemeExist(schemeCode))
            {
                return false;
            }
            // Compared with ordinal string equality, the same rule the set's default comparer
            // uses.
            return _actors[schemeCode].Any(a => a == actor);
        }
    }

    private void CreateSchemeIfNotExist(string schemeCode)
    {
        if (!IsSchemeExist(schemeCode))
        {
            _actors[schemeCode] = new HashSet<string>();
        }
    }

    private bool IsSchemeExist(string schemeCode)
    {
        return _actors.ContainsKey(schemeCode);
    }
}
