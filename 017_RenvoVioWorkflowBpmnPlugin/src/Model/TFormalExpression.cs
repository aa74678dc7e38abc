namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tFormalExpression", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("formalExpression", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TFormalExpression : TExpression {
        
        [System.Xml.Serialization.XmlAttributeAttribute("language")]
        public string Language {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("evaluatesToTypeRef")]
        public System.Xml.XmlQualifiedName EvaluatesToTypeRef {
            get;
            set;
        }
    }
}
