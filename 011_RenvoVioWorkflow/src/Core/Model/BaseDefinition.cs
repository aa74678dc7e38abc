using System;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Common base of the named scheme objects: the process itself, its parameters, timers,
    /// activities and comments.
    /// </summary>
    public abstract class BaseDefinition
    {
        /// <summary>
        /// Name of the object, unique among the objects of the same kind in a scheme
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// Settings of the object in the designer. A new object starts with empty settings, so the
        /// designer coordinates can be set without a null check.
        /// </summary>
        public DesignerSettings DesignerSettings { get; set; } = new DesignerSettings();

        /// <summary>
        /// Memberwise copy. The designer settings are copied too, so moving the copy in the
        /// designer leaves the original in place; every other reference is shared.
        /// </summary>
        public BaseDefinition Clone()
        {
            var definition = MemberwiseClone() as BaseDefinition;
            if (definition == null)
            {
                throw new Exception("Error cloning " + GetType().Name + " object");
            }

            if (DesignerSettings != null)
            {
                definition.DesignerSettings = DesignerSettings.Clone();
            }

            return definition;
        }
    }
}
