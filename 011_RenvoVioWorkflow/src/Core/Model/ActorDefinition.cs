using System;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Actor of a scheme: a rule of the rule provider together with the value passed to it.
    /// Transitions restrict their commands by actors.
    /// </summary>
    public class ActorDefinition
    {
        public string Name { get; set; }

        /// <summary>
        /// Name of the rule that checks or lists the identities of the actor
        /// </summary>
        public string Rule { get; set; }

        /// <summary>
        /// Parameter passed to the rule. With IsValueExpression set it is an expression that is
        /// evaluated first.
        /// </summary>
        public string Value { get; set; }

        public bool IsValueExpression { get; set; }

        /// <summary>
        /// Actors that are not part of the stored scheme; they are left out when the scheme is
        /// serialized and when it is inlined into another one.
        /// </summary>
        public bool IsPredefined { get; set; }

        /// <summary>
        /// Set when the actor was copied into this scheme by inlining
        /// </summary>
        public bool WasInlined { get; set; }

        /// <summary>
        /// Name of the actor in the scheme it was inlined from
        /// </summary>
        public string OriginalName { get; set; }

        /// <summary>
        /// Code of the scheme the actor was inlined from
        /// </summary>
        public string OriginalSchemeCode { get; set; }

        public static ActorDefinition Create(string name, string rule, string value, bool isValueExpression)
        {
            return new ActorDefinition { Name = name, Rule = rule, Value = value, IsValueExpression = isValueExpression };
        }

        /// <summary>
        /// Every property is a value or a string, so a memberwise copy is independent of the
        /// original.
        /// </summary>
        public ActorDefinition Clone()
        {
            var actor = MemberwiseClone() as ActorDefinition;
            if (actor == null)
            {
                throw new Exception("Error cloning ActorDefinition object");
            }

            return actor;
        }
    }
}
