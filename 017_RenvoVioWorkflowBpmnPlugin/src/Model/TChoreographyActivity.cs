namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Collections.ObjectModel;
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RenvoVio.Workflow.BpmnPlugin.Model.TCallChoreography))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RenvoVio.Workflow.BpmnPlugin.Model.TChoreographyTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RenvoVio.Workflow.BpmnPlugin.Model.TSubChoreography))]
    [System.Xml.Serialization.XmlTypeAttribute("tChoreographyActivity", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("choreographyActivity", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public abstract class TChoreographyActivity : TFlowNode
    {
        
        private Collection<XmlQualifiedName> _participantRef;
        
        private Collection<TCorrelationKey> _correlationKey;
        
        private TChoreographyLoopType _loopType;
        
        public TChoreographyActivity()
        {
            this._participantRef = new Collection<XmlQualifiedName>();
            this._correlationKey = new Collection<TCorrelationKey>();
        }

        [System.Xml.Serialization.XmlElementAttribute("participantRef")]
        public Collection<XmlQualifiedName> ParticipantRef
        {
            get
            {
                return this._participantRef;
            }
            private set
            {
                this._participantRef = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("correlationKey")]
        public Collection<TCorrelationKey> CorrelationKey
        {
            get
            {
                return this._correlationKey;
            }
            private set
            {
                this._correlationKey = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CorrelationKeySpecified
        {
            get
            {
                return this.CorrelationKey.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("initiatingParticipantRef")]
        public XmlQualifiedName InitiatingParticipantRef { get; set; }
        
        [System.Xml.Serialization.XmlAttributeAttribute("loopType")]
        [System.ComponentModel.DefaultValueAttribute(TChoreographyLoopType.None)]
        public TChoreographyLoopType LoopType
        {
            get
            {
                return this._loopType;
            }
            set
            {
                this._loopType = value;
            }
        }
    }
}
