namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tGlobalChoreographyTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("globalChoreographyTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TGlobalChoreographyTask : TChoreography {
        
        [System.Xml.Serialization.XmlAttributeAttribute("initiatingParticipantRef")]
        public System.Xml.XmlQualifiedName InitiatingParticipantRef {
            get;
            set;
        }
    }
}
