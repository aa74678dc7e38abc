namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tGlobalUserTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("globalUserTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TGlobalUserTask : TGlobalTask {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TRendering> _rendering;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private string _implementation = "##unspecified";

        public TGlobalUserTask() {
            this._rendering = new System.Collections.ObjectModel.Collection<TRendering>();
        }
        
        [System.Xml.Serialization.XmlElementAttribute("rendering")]
        public System.Collections.ObjectModel.Collection<TRendering> Rendering {
            get {
                return this._rendering;
            }
            private set {
                this._rendering = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RenderingSpecified {
            get {
                return this.Rendering.Count != 0;
            }
        }
        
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
    }
}
