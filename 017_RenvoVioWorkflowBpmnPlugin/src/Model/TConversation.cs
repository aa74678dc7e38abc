namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tConversation", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("conversation", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TConversation : TConversationNode
    {
    }
}
