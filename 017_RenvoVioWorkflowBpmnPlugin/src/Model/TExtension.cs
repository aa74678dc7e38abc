namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tExtension", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("extension", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TExtension {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TDocumentation> _documentation;
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private bool _mustUnderstand;
        
        [System.Xml.Serialization.XmlElementAttribute("documentation")]
        public System.Collections.ObjectModel.Collection<TDocumentation> Documentation {
            get {
                return this._documentation;
            }
            private set {
                this._documentation = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool DocumentationSpecified {
            get {
                return this.Documentation.Count != 0;
            }
        }

        public TExtension() {
            this._documentation = new System.Collections.ObjectModel.Collection<TDocumentation>();
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("definition")]
        public System.Xml.XmlQualifiedName Definition {
            get;
            set;
        }
        
        [System.ComponentModel.DefaultValueAttribute(false)]
        [System.Xml.Serialization.XmlAttributeAttribute("mustUnderstand")]
        public bool MustUnderstand {
            get {
                return this._mustUnderstand;
            }
            set {
                this._mustUnderstand = value;
            }
        }
    }
}
