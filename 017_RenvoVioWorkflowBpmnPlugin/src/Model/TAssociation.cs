using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    [GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [XmlTypeAttribute("tAssociation", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [XmlRootAttribute("association", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TAssociation : TArtifact
    {

        [XmlIgnore()]
        private TAssociationDirection _associationDirection;

        [XmlAttributeAttribute("sourceRef")]
        public XmlQualifiedName SourceRef { get; set; }

        [XmlAttributeAttribute("targetRef")]
        public XmlQualifiedName TargetRef { get; set; }

        [XmlAttributeAttribute("associationDirection")]
        [DefaultValue(TAssociationDirection.None)]
        public TAssociationDirection AssociationDirection
        {
            get { return this._associationDirection; }
            set { this._associationDirection = value; }
        }
    }
}
