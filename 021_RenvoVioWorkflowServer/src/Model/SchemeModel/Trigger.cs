/*
 * Holds a server-side copy of a workflow trigger built from a core TriggerDefinition. It keeps the
 * type as a string, plus optional command and timer parts converted by their own Create factories,
 * with value equality over those three members.
 */
using RenvoVio.Workflow.Core.Model;

namespace RenvoVio.WorkflowServer.Model.SchemeModel
{
    public class Trigger
    {
        /// <summary>
        /// A missing command or timer stays null rather than being passed to a factory. td itself
        /// must be non-null because its Type is read.
        /// </summary>
        public static Trigger Create(TriggerDefinition td)
        {
            var t = new Trigger
            {
                Type = td.Type.ToString(),
                Command = td.Command != null ? Command.Create(td.Command) : null,
                Timer = td.Timer != null ? Timer.Create(td.Timer) : null
            };

            return t;
        }

        public string Type { get; set; }
        public Command Command { get; set; }
        public Timer Timer { get; set; }

        private bool Equals(Trigger other)
        {
            // Command and Timer use the static object.Equals, so two triggers that both lack a
            // timer still compare equal.
            return Type == other.Type &&
                   Equals(Command, other.Command) &&
                   Equals(Timer, other.Timer);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Trigger) obj);
        }

        public override int GetHashCode()
        {
            // HashCode.Combine accepts a null Command or Timer, matching the null handling in
            // Equals.
            return System.HashCode.Combine(Type, Command, Timer);
        }
    }
}
