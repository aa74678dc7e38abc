using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    [GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TAdHocSubProcess))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TBusinessRuleTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TCallActivity))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TManualTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TReceiveTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TScriptTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSendTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TServiceTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TSubProcess))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTask))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TTransaction))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TUserTask))]
    [XmlTypeAttribute("tActivity", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [XmlRootAttribute("activity", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public abstract class TActivity : TFlowNode
    {

        [XmlIgnore()]
        private Collection<TProperty> _property;

        [XmlIgnore()]
        private Collection<TDataInputAssociation> _dataInputAssociation;

        [XmlIgnore()]
        private Collection<TDataOutputAssociation> _dataOutputAssociation;

        [XmlIgnore()]
        private Collection<TResourceRole> _resourceRole;

        [XmlIgnore()]
        private bool _isForCompensation;

        [XmlIgnore()]
        private string _startQuantity = "1";

        [XmlIgnore()]
        private string _completionQuantity = "1";

        public TActivity()
        {
            this._property = new Collection<TProperty>();
            this._dataInputAssociation = new Collection<TDataInputAssociation>();
            this._dataOutputAssociation = new Collection<TDataOutputAssociation>();
            this._resourceRole = new Collection<TResourceRole>();
        }

        [XmlElementAttribute("ioSpecification")]
        public TInputOutputSpecification IoSpecification { get; set; }

        [XmlElementAttribute("property")]
        public Collection<TProperty> Property
        {
            get { return this._property; }
            private set { this._property = value; }
        }

        [XmlIgnore()]
        public bool PropertySpecified
        {
            get { return this.Property.Count != 0; }
        }

        [XmlElementAttribute("dataInputAssociation")]
        public Collection<TDataInputAssociation> DataInputAssociation
        {
            get { return this._dataInputAssociation; }
            private set { this._dataInputAssociation = value; }
        }

        [XmlIgnore()]
        public bool DataInputAssociationSpecified
        {
            get { return this.DataInputAssociation.Count != 0; }
        }

        [XmlElementAttribute("dataOutputAssociation")]
        public Collection<TDataOutputAssociation> DataOutputAssociation
        {
            get { return this._dataOutputAssociation; }
            private set { this._dataOutputAssociation = value; }
        }

        [XmlIgnore()]
        public bool DataOutputAssociationSpecified
        {
            get { return this.DataOutputAssociation.Count != 0; }
        }

        [XmlElementAttribute("performer", typeof(TPerformer), Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
        [XmlElementAttribute("humanPerformer", typeof(THumanPerformer), Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
        [XmlElementAttribute("potentialOwner", typeof(TPotentialOwner), Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
        [XmlElementAttribute("resourceRole")]
        public Collection<TResourceRole> ResourceRole
        {
            get { return this._resourceRole; }
            private set { this._resourceRole = value; }
        }

        [XmlIgnore()]
        public bool ResourceRoleSpecified
        {
            get { return this.ResourceRole.Count != 0; }
        }

        [XmlElementAttribute("multiInstanceLoopCharacteristics", typeof(TMultiInstanceLoopCharacteristics), Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
        [XmlElementAttribute("standardLoopCharacteristics", typeof(TStandardLoopCharacteristics), Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
        [XmlElementAttribute("loopCharacteristics")]
        public TLoopCharacteristics LoopCharacteristics { get; set; }

        [XmlAttributeAttribute("isForCompensation")]
        [DefaultValue(false)]
        public bool IsForCompensation
        {
            get { return this._isForCompensation; }
            set { this._isForCompensation = value; }
        }

        [XmlAttributeAttribute("startQuantity")]
        [DefaultValue("1")]
        public string StartQuantity
        {
            get { return this._startQuantity; }
            set { this._startQuantity = value; }
        }

        [XmlAttributeAttribute("completionQuantity")]
        [DefaultValue("1")]
        public string CompletionQuantity
        {
            get { return this._completionQuantity; }
            set { this._completionQuantity = value; }
        }

        [XmlAttributeAttribute("default")]
        public string Default { get; set; }
    }
}
