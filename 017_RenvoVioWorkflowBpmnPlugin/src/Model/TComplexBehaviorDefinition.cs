namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tComplexBehaviorDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("complexBehaviorDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TComplexBehaviorDefinition : TBaseElement
    {
        
        [System.Xml.Serialization.XmlElementAttribute("condition")]
        public TFormalExpression Condition { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute("event")]
        public TImplicitThrowEvent Event { get; set; }
    }
}
