namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tCompensateEventDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("compensateEventDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCompensateEventDefinition : TEventDefinition
    {

        [System.Xml.Serialization.XmlAttributeAttribute("waitForCompletion")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        public bool WaitForCompletionValue { get; set; }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        public bool WaitForCompletionValueSpecified { get; set; }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool? WaitForCompletion {
            get {
                if ((this.WaitForCompletionValueSpecified == true))
                {
                    return this.WaitForCompletionValue;
                }
                else
                {
                    return new bool?();
                }
            }
            set {
                this.WaitForCompletionValue = value.GetValueOrDefault();
                this.WaitForCompletionValueSpecified = value.HasValue;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("activityRef")]
        public XmlQualifiedName ActivityRef { get; set; }
    }
}
