using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Serialization;

namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    [GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [XmlTypeAttribute("Font", Namespace = "http://www.omg.org/spec/DD/20100524/DC")]
    [XmlRootAttribute("Font", Namespace = "http://www.omg.org/spec/DD/20100524/DC")]
    public class Font
    {

        [XmlAttributeAttribute("name")]
        public string Name { get; set; }

        [XmlAttributeAttribute("size")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public double SizeValue { get; set; }

        [XmlIgnore()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool SizeValueSpecified { get; set; }

        [XmlIgnore()]
        public double? Size
        {
            get
            {
                if (this.SizeValueSpecified)
                {
                    return this.SizeValue;
                }
                return null;
            }
            set
            {
                this.SizeValue = value.GetValueOrDefault();
                this.SizeValueSpecified = value.HasValue;
            }
        }

        [XmlAttributeAttribute("isBold")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsBoldValue { get; set; }

        [XmlIgnore()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsBoldValueSpecified { get; set; }

        [XmlIgnore()]
        public bool? IsBold
        {
            get
            {
                if (this.IsBoldValueSpecified)
                {
                    return this.IsBoldValue;
                }
                return null;
            }
            set
            {
                this.IsBoldValue = value.GetValueOrDefault();
                this.IsBoldValueSpecified = value.HasValue;
            }
        }

        [XmlAttributeAttribute("isItalic")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsItalicValue { get; set; }

        [XmlIgnore()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsItalicValueSpecified { get; set; }

        [XmlIgnore()]
        public bool? IsItalic
        {
            get
            {
                if (this.IsItalicValueSpecified)
                {
                    return this.IsItalicValue;
                }
                return null;
            }
            set
            {
                this.IsItalicValue = value.GetValueOrDefault();
                this.IsItalicValueSpecified = value.HasValue;
            }
        }

        [XmlAttributeAttribute("isUnderline")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsUnderlineValue { get; set; }

        [XmlIgnore()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsUnderlineValueSpecified { get; set; }

        [XmlIgnore()]
        public bool? IsUnderline
        {
            get
            {
                if (this.IsUnderlineValueSpecified)
                {
                    return this.IsUnderlineValue;
                }
                return null;
            }
            set
            {
                this.IsUnderlineValue = value.GetValueOrDefault();
                this.IsUnderlineValueSpecified = value.HasValue;
            }
        }

        [XmlAttributeAttribute("isStrikeThrough")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsStrikeThroughValue { get; set; }

        [XmlIgnore()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool IsStrikeThroughValueSpecified { get; set; }

        [XmlIgnore()]
        public bool? IsStrikeThrough
        {
            get
            {
                if (this.IsStrikeThroughValueSpecified)
                {
                    return this.IsStrikeThroughValue;
                }
                return null;
            }
            set
            {
                this.IsStrikeThroughValue = value.GetValueOrDefault();
                this.IsStrikeThroughValueSpecified = value.HasValue;
            }
        }

    }
}
