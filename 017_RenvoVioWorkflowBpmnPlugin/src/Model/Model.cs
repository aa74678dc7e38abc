namespace RenvoVio.Workflow.BpmnPlugin.Model {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tTimerEventDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("timerEventDefinition", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TTimerEventDefinition : TEventDefinition {
        
        [System.Xml.Serialization.XmlElementAttribute("timeDate")]
        public TExpression TimeDate {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlElementAttribute("timeDuration")]
        public TExpression TimeDuration {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlElementAttribute("timeCycle")]
        public TExpression TimeCycle {
            get;
            set;
        }
    }
}

namespace RenvoVio.Workflow.BpmnPlugin.Model {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tTransaction", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("transaction", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TTransaction : TSubProcess {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private string _method = "##Compensate";

        [System.Xml.Serialization.XmlAttributeAttribute("method")]
        [System.ComponentModel.DefaultValueAttribute("##Compensate")]
        public string Method {
            get {
                return this._method;
            }
            set {
                this._method = value;
            }
        }
    }
}

namespace RenvoVio.Workflow.BpmnPlugin.Model {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tUserTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("userTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TUserTask : TTask {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private System.Collections.ObjectModel.Collection<TRendering> _rendering;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private string _implementation = "##unspecified";

        public TUserTask() {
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
                return (Rendering.Count != 0);
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("implementation")]
        [System.ComponentModel.DefaultValueAttribute("##unspecified")]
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
