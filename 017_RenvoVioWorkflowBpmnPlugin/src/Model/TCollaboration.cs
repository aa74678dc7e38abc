namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Collections.ObjectModel;
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TChoreography))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalChoreographyTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalConversation))]
    [System.Xml.Serialization.XmlTypeAttribute("tCollaboration", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("collaboration", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCollaboration : TRootElement
    {
        
        private Collection<TParticipant> _participant;
        
        private Collection<TMessageFlow> _messageFlow;
        
        private Collection<TArtifact> _artifact;
        
        private Collection<TConversationNode> _conversationNode;
        
        private Collection<TConversationAssociation> _conversationAssociation;
        
        private Collection<TParticipantAssociation> _participantAssociation;
        
        private Collection<TMessageFlowAssociation> _messageFlowAssociation;
        
        private Collection<TCorrelationKey> _correlationKey;
        
        private Collection<XmlQualifiedName> _choreographyRef;
        
        private Collection<TConversationLink> _conversationLink;
        
        private bool _isClosed;
        
        public TCollaboration()
        {
            this._participant = new Collection<TParticipant>();
            this._messageFlow = new Collection<TMessageFlow>();
            this._artifact = new Collection<TArtifact>();
            this._conversationNode = new Collection<TConversationNode>();
            this._conversationAssociation = new Collection<TConversationAssociation>();
            this._participantAssociation = new Collection<TParticipantAssociation>();
            this._messageFlowAssociation = new Collection<TMessageFlowAssociation>();
            this._correlationKey = new Collection<TCorrelationKey>();
            this._choreographyRef = new Collection<XmlQualifiedName>();
            this._conversationLink = new Collection<TConversationLink>();
        }

        [System.Xml.Serialization.XmlElementAttribute("participant")]
        public Collection<TParticipant> Participant
        {
            get
            {
                return this._participant;
            }
            private set
            {
                this._participant = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ParticipantSpecified
        {
            get
            {
                return this.Participant.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("messageFlow")]
        public Collection<TMessageFlow> MessageFlow
        {
            get
            {
                return this._messageFlow;
            }
            private set
            {
                this._messageFlow = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MessageFlowSpecified
        {
            get
            {
                return this.MessageFlow.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("artifact")]
        [System.Xml.Serialization.XmlElementAttribute("association", typeof(TAssociation), Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
        [System.Xml.Serialization.XmlElementAttribute("group", typeof(TGroup), Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
        [System.Xml.Serialization.XmlElementAttribute("textAnnotation", typeof(TTextAnnotation), Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
        public Collection<TArtifact> Artifact
        {
            get
            {
                return this._artifact;
            }
            private set
            {
                this._artifact = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ArtifactSpecified
        {
            get
            {
                return this.Artifact.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("conversationNode")]
        [System.Xml.Serialization.XmlElementAttribute("callConversation", typeof(TCallConversation), Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
        [System.Xml.Serialization.XmlElementAttribute("conversation", typeof(TConversation), Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
        [System.Xml.Serialization.XmlElementAttribute("subConversation", typeof(TSubConversation), Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
        public Collection<TConversationNode> ConversationNode
        {
            get
            {
                return this._conversationNode;
            }
            private set
            {
                this._conversationNode = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ConversationNodeSpecified
        {
            get
            {
                return this.ConversationNode.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("conversationAssociation")]
        public Collection<TConversationAssociation> ConversationAssociation
        {
            get
            {
                return this._conversationAssociation;
            }
            private set
            {
                this._conversationAssociation = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ConversationAssociationSpecified
        {
            get
            {
                return this.ConversationAssociation.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("participantAssociation")]
        public Collection<TParticipantAssociation> ParticipantAssociation
        {
            get
            {
                return this._participantAssociation;
            }
            private set
            {
                this._participantAssociation = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ParticipantAssociationSpecified
        {
            get
            {
                return this.ParticipantAssociation.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("messageFlowAssociation")]
        public Collection<TMessageFlowAssociation> MessageFlowAssociation
        {
            get
            {
                return this._messageFlowAssociation;
            }
            private set
            {
                this._messageFlowAssociation = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MessageFlowAssociationSpecified
        {
            get
            {
                return this.MessageFlowAssociation.Count != 0;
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
        
        [System.Xml.Serialization.XmlElementAttribute("choreographyRef")]
        public Collection<XmlQualifiedName> ChoreographyRef
        {
            get
            {
                return this._choreographyRef;
            }
            private set
            {
                this._choreographyRef = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ChoreographyRefSpecified
        {
            get
            {
                return this.ChoreographyRef.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("conversationLink")]
        public Collection<TConversationLink> ConversationLink
        {
            get
            {
                return this._conversationLink;
            }
            private set
            {
                this._conversationLink = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ConversationLinkSpecified
        {
            get
            {
                return this.ConversationLink.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }
        
        [System.Xml.Serialization.XmlAttributeAttribute("isClosed")]
        [System.ComponentModel.DefaultValueAttribute(false)]
        public bool IsClosed
        {
            get
            {
                return this._isClosed;
            }
            set
            {
                this._isClosed = value;
            }
        }
    }
}
