namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tComplexGateway", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("complexGateway", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TComplexGateway : TGateway
    {
        
        [System.Xml.Serialization.XmlElementAttribute("activationCondition")]
        public TExpression ActivationCondition { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute("default")]
        public string Default { get; set; }
    }
}
