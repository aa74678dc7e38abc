/*
 * Stores actor names per scheme code. GetAllActors, SetAllActors and UnionAllActors work on the
 * whole map as pairs of a scheme code and its actor names. The other members read, replace, add,
 * remove or test names within one scheme.
 */
using System.Collections.Generic;

namespace RenvoVio.Workflow.Core.Plugins.BasicsPlugin.ActorProviders
{
    public interface IActorProvider
    {
        IEnumerable<KeyValuePair<string, IEnumerable<string>>> GetAllActors();

        void SetAllActors(IEnumerable<KeyValuePair<string, IEnumerable<string>>> schemeActorsPairs);

        void UnionAllActors(IEnumerable<KeyValuePair<string, IEnumerable<string>>> schemeActorsPairs);

        IEnumerable<string> GetActors(string schemeCode);

        void SetActors(string schemeCode, IEnumerable<string> actors);

        void AddActor(string schemeCode, string actor);

        void AddActors(string schemeCode, IEnumerable<string> actors);

        void RemoveActor(string schemeCode, string actor);

        void RemoveActors(string schemeCode, IEnumerable<string> actors);

        bool IsActorExist(string schemeCode, string actor);
    }
}
