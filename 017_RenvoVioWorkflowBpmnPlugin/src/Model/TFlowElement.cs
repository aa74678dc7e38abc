namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tFlowElement", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("flowElement", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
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
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataObject))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataObjectReference))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TDataStoreReference))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEndEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEventBasedGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TExclusiveGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TFlowNode))]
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
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSequenceFlow))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TServiceTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TStartEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSubChoreography))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSubProcess))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TThrowEvent))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTransaction))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TUserTask))]
    public abstract class TFlowElement : TBaseElement {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName> _categoryValueRef;
        
        [System.Xml.Serialization.XmlElementAttribute("auditing")]
        public TAuditing Auditing {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlElementAttribute("monitoring")]
        public TMonitoring Monitoring {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlElementAttribute("categoryValueRef")]
        public System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName> CategoryValueRef {
            get {
                return this._categoryValueRef;
            }
            private set {
                this._categoryValueRef = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CategoryValueRefSpecified {
            get {
                return this.CategoryValueRef.Count != 0;
            }
        }

        public TFlowElement() {
            this._categoryValueRef = new System.Collections.ObjectModel.Collection<System.Xml.XmlQualifiedName>();
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name {
            get;
            set;
        }
    }
}
