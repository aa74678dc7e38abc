namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Named value attached to an activity or a transition. The value is kept as the text the
    /// scheme holds: usually JSON, but plain text is stored as is.
    /// </summary>
    public class Annotation
    {
        public string Name { get; set; }

        public string JsonValue { get; set; }

        /// <summary>
        /// Returns an independent copy of the annotation.
        /// </summary>
        public static Annotation Create(Annotation annotation)
        {
            return new Annotation { Name = annotation.Name, JsonValue = annotation.JsonValue };
        }
    }
}
