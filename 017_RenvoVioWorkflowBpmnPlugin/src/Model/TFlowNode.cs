namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tFlowNode", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("flowNode", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TActivity))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TAdHocSubProcess))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TBoundaryEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TBusinessRuleTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCallActivity))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCallChoreography))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCatchEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TChoreographyActivity))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TChoreographyTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TComplexGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEndEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEventBasedGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TExclusiveGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TImplicitThrowEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TInclusiveGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TIntermediateCatchEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TIntermediateThrowEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TManualTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TParallelGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TReceiveTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TScriptTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSendTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TServiceTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TStartEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSubChoreography))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSubProcess))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TThrowEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTransaction))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TUserTask))]
    public abstract class TFlowNode : TFlowElement {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName> _incoming;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName> _outgoing;
        
        [System.Xml.Serialization.XmlElementAttribute("incoming")]
        public System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName> Incoming {
            get {
                return this._incoming;
            }
            private set {
                this._incoming = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IncomingSpecified {
            get {
                return this.Incoming.Count != 0;
            }
        }

        public TFlowNode() {
            this._incoming = new System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName>();
            this._outgoing = new System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName>();
        }
        
        [System.Xml.Serialization.XmlElementAttribute("outgoing")]
        public System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName> Outgoing {
            get {
                return this._outgoing;
            }
            private set {
                this._outgoing = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool OutgoingSpecified {
            get {
                return this.Outgoing.Count != 0;
            }
        }
    }
}
