using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    /// <summary>
    /// Permitted values of the messageVisibleRef attribute
    /// </summary>
    [GeneratedCode("XmlSchemaClassGenerator", "2.1.1107.0")]
    [XmlType(Namespace = "http://www.omg.org/spec/BPMN/20100524/DI")]
    public enum MessageVisibleKind
    {
        [XmlEnum("initiating")]
        Initiating,

        [XmlEnum("non_initiating")]
        NonInitiating,
    }
}
