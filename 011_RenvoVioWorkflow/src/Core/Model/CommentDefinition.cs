namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Text comment placed on the scheme in the designer. It takes no part in execution.
    /// </summary>
    public class CommentDefinition : BaseDefinition
    {
        /// <summary>
        /// Text of the comment
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Text alignment (e.g. left, center, right)
        /// </summary>
        public string Alignment { get; set; }

        public bool BoldText { get; set; }

        public bool ItalicText { get; set; }

        public bool UnderlineText { get; set; }

        public bool LineThroughText { get; set; }

        public int FontSize { get; set; }

        /// <summary>
        /// Rotation angle in degrees
        /// </summary>
        public double Rotation { get; set; }

        public double Width { get; set; }

        /// <summary>
        /// Returns null if the base copy is not a CommentDefinition.
        /// </summary>
        public CommentDefinition Clone()
        {
            return base.Clone() as CommentDefinition;
        }
    }
}
