namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tConditionalEventDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("conditionalEventDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TConditionalEventDefinition : TEventDefinition
    {
        
        [System.Xml.Serialization.XmlElementAttribute("condition")]
        public TExpression Condition { get; set; }
    }
}
