namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tEventDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("eventDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCancelEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCompensateEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TConditionalEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TErrorEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEscalationEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TLinkEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TMessageEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSignalEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTerminateEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTimerEventDefinition))]
    public abstract class TEventDefinition : TRootElement {
    }
}
