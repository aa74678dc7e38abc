using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    [GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(BpmnLabel))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(BpmnPlane))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(BpmnShape))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(Label))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(LabeledShape))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(Plane))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(Shape))]
    [XmlTypeAttribute("Node", Namespace = "http://www.omg.org/spec/DD/20100524/DI")]
    [XmlRootAttribute("Node", Namespace = "http://www.omg.org/spec/DD/20100524/DI")]
    public abstract class Node : DiagramElement
    {
    }
}
