namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tCorrelationPropertyBinding", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("correlationPropertyBinding", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCorrelationPropertyBinding : TBaseElement
    {
        
        [System.Xml.Serialization.XmlElementAttribute("dataPath")]
        public TFormalExpression DataPath { get; set; }
        
        [System.Xml.Serialization.XmlAttributeAttribute("correlationPropertyRef")]
        public XmlQualifiedName CorrelationPropertyRef { get; set; }
    }
}
