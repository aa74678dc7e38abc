namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tConversationAssociation", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("conversationAssociation", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TConversationAssociation : TBaseElement
    {

        [System.Xml.Serialization.XmlAttributeAttribute("innerConversationNodeRef")]
        public XmlQualifiedName InnerConversationNodeRef { get; set; }
        
        [System.Xml.Serialization.XmlAttributeAttribute("outerConversationNodeRef")]
        public XmlQualifiedName OuterConversationNodeRef { get; set; }
    }
}
