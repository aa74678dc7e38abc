using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    [GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [XmlTypeAttribute("tAssignment", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [XmlRootAttribute("assignment", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TAssignment : TBaseElement
    {

        [XmlElementAttribute("from")]
        public TExpression From { get; set; }

        [XmlElementAttribute("to")]
        public TExpression To { get; set; }
    }
}
