using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    [GeneratedCode("XmlSchemaClassGenerator", "2.1.1107.0")]
    [XmlType(Namespace = "http://www.omg.org/spec/BPMN/20100524/DI")]
    public enum ParticipantBandKind
    {
        [XmlEnum("top_initiating")]
        TopInitiating,

        [XmlEnum("middle_initiating")]
        MiddleInitiating,

        [XmlEnum("bottom_initiating")]
        BottomInitiating,

        [XmlEnum("top_non_initiating")]
        TopNonInitiating,

        [XmlEnum("middle_non_initiating")]
        MiddleNonInitiating,

        [XmlEnum("bottom_non_initiating")]
        BottomNonInitiating,
    }
}
