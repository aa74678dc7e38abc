namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tInclusiveGateway", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("inclusiveGateway", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TInclusiveGateway : TGateway {
        
        [System.Xml.Serialization.XmlAttributeAttribute("default")]
        public string Default {
            get;
            set;
        }
    }
}
