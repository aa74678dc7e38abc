namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tInputOutputBinding", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("ioBinding", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TInputOutputBinding : TBaseElement {
        
        [System.Xml.Serialization.XmlAttributeAttribute("operationRef")]
        public System.Xml.XmlQualifiedName OperationRef {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("inputDataRef")]
        public string InputDataRef {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("outputDataRef")]
        public string OutputDataRef {
            get;
            set;
        }
    }
}
