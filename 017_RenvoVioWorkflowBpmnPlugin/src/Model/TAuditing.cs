using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    [GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [XmlTypeAttribute("tAuditing", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [XmlRootAttribute("auditing", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TAuditing : TBaseElement
    {
    }
}
