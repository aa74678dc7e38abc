namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Collections.ObjectModel;
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tChoreographyTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("choreographyTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TChoreographyTask : TChoreographyActivity
    {
        
        private Collection<XmlQualifiedName> _messageFlowRef;
        
        public TChoreographyTask()
        {
            this._messageFlowRef = new Collection<XmlQualifiedName>();
        }

        [System.Xml.Serialization.XmlElementAttribute("messageFlowRef")]
        public Collection<XmlQualifiedName> MessageFlowRef
        {
            get
            {
                return this._messageFlowRef;
            }
            private set
            {
                this._messageFlowRef = value;
            }
        }
    }
}
