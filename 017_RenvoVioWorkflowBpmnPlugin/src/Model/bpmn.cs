namespace RenvoVio.Workflow.BpmnPlugin.Model {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TActivity))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TAdHocSubProcess))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TArtifact))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TAssignment))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TAssociation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TAuditing))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TBoundaryEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TBusinessRuleTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCallableElement))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCallActivity))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCallChoreography))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCallConversation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCancelEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCatchEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCategory))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCategoryValue))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TChoreography))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TChoreographyActivity))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TChoreographyTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCollaboration))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCompensateEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TComplexBehaviorDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TComplexGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TConditionalEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TConversation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TConversationAssociation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TConversationLink))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TConversationNode))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCorrelationKey))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCorrelationProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCorrelationPropertyBinding))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCorrelationPropertyRetrievalExpression))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCorrelationSubscription))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataAssociation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataInput))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataInputAssociation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataObject))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataObjectReference))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataOutput))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataOutputAssociation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataState))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataStore))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataStoreReference))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEndEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEndPoint))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TError))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TErrorEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEscalation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEscalationEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEventBasedGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TExclusiveGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TFlowElement))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TFlowNode))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalBusinessRuleTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalChoreographyTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalConversation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalManualTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalScriptTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalUserTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGroup))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(THumanPerformer))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TImplicitThrowEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TInclusiveGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TInputOutputBinding))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TInputOutputSpecification))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TInputSet))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TInterface))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TIntermediateCatchEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TIntermediateThrowEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TItemDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TLane))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TLaneSet))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TLinkEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TLoopCharacteristics))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TManualTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TMessage))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TMessageEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TMessageFlow))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TMessageFlowAssociation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TMonitoring))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TMultiInstanceLoopCharacteristics))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TOperation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TOutputSet))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TParallelGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TParticipant))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TParticipantAssociation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TParticipantMultiplicity))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TPartnerEntity))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TPartnerRole))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TPerformer))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TPotentialOwner))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TProcess))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TProperty))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TReceiveTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TRelationship))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TRendering))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TResource))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TResourceAssignmentExpression))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TResourceParameter))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TResourceParameterBinding))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TResourceRole))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TRootElement))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TScriptTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSendTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSequenceFlow))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TServiceTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSignal))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSignalEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TStandardLoopCharacteristics))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TStartEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSubChoreography))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSubConversation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSubProcess))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTerminateEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTextAnnotation))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TThrowEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTimerEventDefinition))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTransaction))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TUserTask))]
    [System.Xml.Serialization.XmlTypeAttribute("tBaseElement", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("baseElement", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public abstract class TBaseElement {
        
        [System.Xml.Serialization.XmlElementAttribute("documentation")]
        public System.Collections.ObjectModel.Collection<TDocumentation> Documentation
        {
            get
            {
                return this._documentation;
            }
            private set
            {
                this._documentation = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DocumentationSpecified
        {
            get
            {
                return this.Documentation.Count != 0;
            }
        }
        
        public TBaseElement() {
            this._documentation = new System.Collections.ObjectModel.Collection<TDocumentation>();
            this._anyAttribute = new System.Collections.ObjectModel.Collection<System.Xml.XmlAttribute>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TDocumentation> _documentation;
        
        [System.Xml.Serialization.XmlElementAttribute("extensionElements")]
        public TExtensionElements ExtensionElements {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("id")]
        public string Id {
            get;
            set;
        }
                
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Collections.ObjectModel.Collection<System.Xml.XmlAttribute> AnyAttribute
        {
            get
            {
                return this._anyAttribute;
            }
            private set
            {
                this._anyAttribute = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool AnyAttributeSpecified
        {
            get
            {
                return this.AnyAttribute.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<System.Xml.XmlAttribute> _anyAttribute;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TExpression))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TFormalExpression))]
    [System.Xml.Serialization.XmlTypeAttribute("tBaseElementWithMixedContent", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("baseElementWithMixedContent", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public abstract class TBaseElementWithMixedContent {
        
        [System.Xml.Serialization.XmlElementAttribute("documentation")]
        public System.Collections.ObjectModel.Collection<TDocumentation> Documentation
        {
            get
            {
                return this._documentation;
            }
            private set
            {
                this._documentation = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DocumentationSpecified
        {
            get
            {
                return this.Documentation.Count != 0;
            }
        }
        
        public TBaseElementWithMixedContent() {
            this._documentation = new System.Collections.ObjectModel.Collection<TDocumentation>();
            this._anyAttribute = new System.Collections.ObjectModel.Collection<System.Xml.XmlAttribute>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TDocumentation> _documentation;
        
        [System.Xml.Serialization.XmlElementAttribute("extensionElements")]
        public TExtensionElements ExtensionElements {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("id")]
        public string Id {
            get;
            set;
        }
                
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Collections.ObjectModel.Collection<System.Xml.XmlAttribute> AnyAttribute
        {
            get
            {
                return this._anyAttribute;
            }
            private set
            {
                this._anyAttribute = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool AnyAttributeSpecified
        {
            get
            {
                return this.AnyAttribute.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<System.Xml.XmlAttribute> _anyAttribute;
        
        [System.Xml.Serialization.XmlTextAttribute()]
        public string[] Text {
            get;
            set;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tBoundaryEvent", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("boundaryEvent", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TBoundaryEvent : TCatchEvent {
        
        [System.ComponentModel.DefaultValueAttribute(true)]
        [System.Xml.Serialization.XmlAttributeAttribute("cancelActivity")]
        public bool CancelActivity {
            get {
                return this._cancelActivity;
            }
            set {
                this._cancelActivity = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("attachedToRef")]
        public System.Xml.XmlQualifiedName AttachedToRef {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private bool _cancelActivity = true;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tBusinessRuleTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("businessRuleTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TBusinessRuleTask : TTask {
        
        [System.ComponentModel.DefaultValueAttribute("##unspecified")]
        [System.Xml.Serialization.XmlAttributeAttribute("implementation")]
        public string Implementation {
            get {
                return this._implementation;
            }
            set {
                this._implementation = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private string _implementation = "##unspecified";
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalBusinessRuleTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalManualTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalScriptTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGlobalUserTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TProcess))]
    [System.Xml.Serialization.XmlTypeAttribute("tCallableElement", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("callableElement", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCallableElement : TRootElement {
        
        [System.Xml.Serialization.XmlElementAttribute("supportedInterfaceRef")]
        public System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName> SupportedInterfaceRef
        {
            get
            {
                return this._supportedInterfaceRef;
            }
            private set
            {
                this._supportedInterfaceRef = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool SupportedInterfaceRefSpecified
        {
            get
            {
                return this.SupportedInterfaceRef.Count != 0;
            }
        }
        
        public TCallableElement() {
            this._supportedInterfaceRef = new System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName>();
            this._ioBinding = new System.Collections.ObjectModel.Collection<TInputOutputBinding>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName> _supportedInterfaceRef;
        
        [System.Xml.Serialization.XmlElementAttribute("ioSpecification")]
        public TInputOutputSpecification IoSpecification {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlElementAttribute("ioBinding")]
        public System.Collections.ObjectModel.Collection<TInputOutputBinding> IoBinding
        {
            get
            {
                return this._ioBinding;
            }
            private set
            {
                this._ioBinding = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IoBindingSpecified
        {
            get
            {
                return this.IoBinding.Count != 0;
            }
        }
                
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name {
            get;
            set;
        }
                
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TInputOutputBinding> _ioBinding;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tCallActivity", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("callActivity", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCallActivity : TActivity {
        
        [System.Xml.Serialization.XmlAttributeAttribute("calledElement")]
        public System.Xml.XmlQualifiedName CalledElement {
            get;
            set;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tCallChoreography", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("callChoreography", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCallChoreography : TChoreographyActivity {
        
        [System.Xml.Serialization.XmlElementAttribute("participantAssociation")]
        public System.Collections.ObjectModel.Collection<TParticipantAssociation> ParticipantAssociation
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
        
        public TCallChoreography() {
            this._participantAssociation = new System.Collections.ObjectModel.Collection<TParticipantAssociation>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TParticipantAssociation> _participantAssociation;
        
        [System.Xml.Serialization.XmlAttributeAttribute("calledChoreographyRef")]
        public System.Xml.XmlQualifiedName CalledChoreographyRef {
            get;
            set;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tCallConversation", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("callConversation", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCallConversation : TConversationNode {
        
        [System.Xml.Serialization.XmlElementAttribute("participantAssociation")]
        public System.Collections.ObjectModel.Collection<TParticipantAssociation> ParticipantAssociation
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
        
        public TCallConversation() {
            this._participantAssociation = new System.Collections.ObjectModel.Collection<TParticipantAssociation>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TParticipantAssociation> _participantAssociation;
        
        [System.Xml.Serialization.XmlAttributeAttribute("calledCollaborationRef")]
        public System.Xml.XmlQualifiedName CalledCollaborationRef {
            get;
            set;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tCancelEventDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("cancelEventDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCancelEventDefinition : TEventDefinition {
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tCategory", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("category", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCategory : TRootElement {

        [System.Xml.Serialization.XmlElementAttribute("categoryValue")]
        public System.Collections.ObjectModel.Collection<TCategoryValue> CategoryValue
        {
            get
            {
                return this._categoryValue;
            }
            private set
            {
                this._categoryValue = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CategoryValueSpecified
        {
            get
            {
                return this.CategoryValue.Count != 0;
            }
        }
        
        public TCategory() {
            this._categoryValue = new System.Collections.ObjectModel.Collection<TCategoryValue>();
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TCategoryValue> _categoryValue;
        
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name {
            get;
            set;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tCategoryValue", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("categoryValue", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCategoryValue : TBaseElement {
        
        [System.Xml.Serialization.XmlAttributeAttribute("value")]
        public string Value {
            get;
            set;
        }
    }
}
