using System;
using System.Globalization;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Call of an action (or a condition) from an activity's implementation, with its parameter
    /// and its place in the call order.
    /// </summary>
    public class ActionDefinitionReference
    {
        /// <summary>
        /// Name of the code action or of the action of an action provider
        /// </summary>
        public string ActionName { get; set; }

        /// <summary>
        /// Text passed to the action when it is called
        /// </summary>
        public string ActionParameter { get; set; }

        /// <summary>
        /// Actions of one implementation list run in ascending Order
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Marks an action added by the engine or a plugin rather than by the scheme author
        /// </summary>
        public bool IsSystem { get; set; }

        /// <summary>
        /// The order is given as text, as the scheme stores it. A missing order gives 0; text that
        /// is not an invariant-culture integer throws FormatException.
        /// </summary>
        public static ActionDefinitionReference Create(string actionName, string order, string actionParameter)
        {
            return new ActionDefinitionReference
            {
                ActionName = actionName,
                Order = ParseOrder(order),
                ActionParameter = actionParameter
            };
        }

        /// <summary>
        /// Same as Create, with IsSystem set.
        /// </summary>
        public static ActionDefinitionReference CreateSystem(string actionName, string order, string actionParameter)
        {
            var reference = Create(actionName, order, actionParameter);
            reference.IsSystem = true;
            return reference;
        }

        /// <summary>
        /// Every property is a value or a string, so a memberwise copy is independent of the
        /// original.
        /// </summary>
        public ActionDefinitionReference Clone()
        {
            var reference = MemberwiseClone() as ActionDefinitionReference;
            if (reference == null)
            {
                throw new Exception("Error cloning ActionDefinitionReference object");
            }

            return reference;
        }

        private static int ParseOrder(string order)
        {
            return string.IsNullOrWhiteSpace(order) ? 0 : int.Parse(order, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }
    }
}
