using System;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// This class includes all the settings available for a given object in the designer.
    /// </summary>
    public class DesignerSettings
    {
        /// <summary>
        /// X-coordinate of the object
        /// </summary>
        public string X { get; set; }

        /// <summary>
        /// Y-coordinate of the object
        /// </summary>
        public string Y { get; set; }

        /// <summary>
        /// Contains information about arrow bending (only for transtition)
        /// </summary>
        public string Bending { get; set; }

        /// <summary>
        /// Соntains scale information
        /// </summary>
        public string Scale { get; set; }

        /// <summary>
        /// The color of the object
        /// </summary>
        public string Color { get; set; } 
        
        /// <summary>
        /// Is automatically changed the color of the text contrasting with background enabled?
        /// TRUE by default
        /// </summary>
        public bool AutoTextContrast { get; set; } = true;

        /// <summary>
        /// Groups to which the object is attached
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// Object is hidden or not
        /// </summary>
        public bool Hidden { get; set; }
        
        /// <summary>
        /// Name of overwrite activity (deprecated)
        /// </summary>
        public string OverwriteActivityTo { get; set; }

        /// <summary>
        /// Settings of the Inline Element is only for Activities
        /// </summary>
        public DesignerSettings InlineElementSettings { get; set; }

        /// <summary>
        /// Default empty settings
        /// </summary>
        public static DesignerSettings Empty => new DesignerSettings();

        /// <summary>
        /// Clones the current designer setting instance
        /// </summary>
        /// <returns>Clone</returns>
        public DesignerSettings Clone()
        {
            // MemberwiseClone copies every property; strings are immutable, so the copy and the
            // original can share them without one changing the other.
            var result = this.MemberwiseClone() as DesignerSettings;
            // InlineElementSettings is the only mutable reference, so it is cloned recursively; a
            // shallow copy would let edits to the clone's inline settings change the original.
            // Null stays null.
            if (this.InlineElementSettings != null)
            {
                result.InlineElementSettings = this.InlineElementSettings.Clone();
            }

            return result;
        }
    }
}
