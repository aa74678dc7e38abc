/*
 * Describes a restriction as a restriction type paired with an actor, with the type written as the
 * enum's name in both Newtonsoft and System.Text.Json. Factories build it from a string or an enum
 * value. The clone methods either deep-copy the actor or re-bind it by name to a supplied actor
 * list.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Designer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenvoVio.Workflow.Core.Model
{
    public class RestrictionDefinition
    {
        [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
        [System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<RestrictionType>))]
        public RestrictionType Type { get; set; }
        public ActorDefinition Actor { get; set; }

        public static RestrictionDefinition Create(string type, ActorDefinition actor)
        {
            // Parsing ignores case, and the TryParse result is discarded, so an unknown string
            // leaves the type at default(RestrictionType) without an error.
            Enum.TryParse(type, true, out RestrictionType restrictionType);

            return new RestrictionDefinition { Actor = actor, Type = restrictionType };
        }

        public static RestrictionDefinition Create(RestrictionType type, ActorDefinition actor)
        {
            return new RestrictionDefinition { Actor = actor, Type = type };
        }

        public RestrictionDefinition Clone()
        {
            RestrictionDefinition definition = MemberwiseClone() as RestrictionDefinition;
            if (definition == null)
            {
                throw new Exception("Error cloning RestrictionDefinition object");
            }

            if (Actor != null)
            {
                definition.Actor = Actor.Clone();
            }

            return definition;
        }

        public RestrictionDefinition Clone(List<ActorDefinition> actorDefinitions)
        {
            RestrictionDefinition definition = MemberwiseClone() as RestrictionDefinition;
            if (definition == null)
            {
                throw new Exception("Error cloning RestrictionDefinition object");
            }

            if (Actor != null)
            {
                // The match is an exact ordinal name comparison, so a list lacking that name makes
                // First throw InvalidOperationException. The clone then shares the list's actor
                // instance.
                definition.Actor = actorDefinitions.First(a => a.Name.Equals(Actor.Name, StringComparison.Ordinal));
            }

            return definition;
        }
    }
}
