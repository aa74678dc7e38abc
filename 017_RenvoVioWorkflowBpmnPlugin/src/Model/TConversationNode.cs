namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Collections.ObjectModel;
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RenvoVio.Workflow.BpmnPlugin.Model.TCallConversation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RenvoVio.Workflow.BpmnPlugin.Model.TConversation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(RenvoVio.Workflow.BpmnPlugin.Model.TSubConversation))]
    [System.Xml.Serialization.XmlTypeAttribute("tConversationNode", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("conversationNode", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public abstract class TConversationNode : TBaseElement
    {
        
        private Collection<XmlQualifiedName> _participantRef;
        
        private Collection<XmlQualifiedName> _messageFlowRef;
        
        private Collection<TCorrelationKey> _correlationKey;
        
        public TConversationNode()
        {
            this._participantRef = new Collection<XmlQualifiedName>();
            this._messageFlowRef = new Collection<XmlQualifiedName>();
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
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ParticipantRefSpecified
        {
            get
            {
                return this.ParticipantRef.Count != 0;
            }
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
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MessageFlowRefSpecified
        {
            get
            {
                return this.MessageFlowRef.Count != 0;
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
        
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }
    }
}
