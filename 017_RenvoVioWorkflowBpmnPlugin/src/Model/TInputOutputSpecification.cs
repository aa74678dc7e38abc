namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tInputOutputSpecification", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("ioSpecification", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TInputOutputSpecification : TBaseElement {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TDataInput> _dataInput;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TDataOutput> _dataOutput;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TInputSet> _inputSet;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TOutputSet> _outputSet;

        public TInputOutputSpecification() {
            this._dataInput = new System.Collections.ObjectModel.Collection<TDataInput>();
            this._dataOutput = new System.Collections.ObjectModel.Collection<TDataOutput>();
            this._inputSet = new System.Collections.ObjectModel.Collection<TInputSet>();
            this._outputSet = new System.Collections.ObjectModel.Collection<TOutputSet>();
        }
        
        [System.Xml.Serialization.XmlElementAttribute("dataInput")]
        public System.Collections.ObjectModel.Collection<TDataInput> DataInput {
            get {
                return this._dataInput;
            }
            private set {
                this._dataInput = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DataInputSpecified {
            get {
                return this.DataInput.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("dataOutput")]
        public System.Collections.ObjectModel.Collection<TDataOutput> DataOutput {
            get {
                return this._dataOutput;
            }
            private set {
                this._dataOutput = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DataOutputSpecified {
            get {
                return this.DataOutput.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("inputSet")]
        public System.Collections.ObjectModel.Collection<TInputSet> InputSet {
            get {
                return this._inputSet;
            }
            private set {
                this._inputSet = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("outputSet")]
        public System.Collections.ObjectModel.Collection<TOutputSet> OutputSet {
            get {
                return this._outputSet;
            }
            private set {
                this._outputSet = value;
            }
        }
    }
}
