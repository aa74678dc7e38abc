namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tGroup", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("group", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TGroup : TArtifact {
        
        [System.Xml.Serialization.XmlAttributeAttribute("categoryValueRef")]
        public System.Xml.XmlQualifiedName CategoryValueRef {
            get;
            set;
        }
    }
}
