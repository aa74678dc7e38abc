namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tGlobalScriptTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("globalScriptTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TGlobalScriptTask : TGlobalTask {
        
        [System.Xml.Serialization.XmlElementAttribute("script")]
        public TScript Script {
            get;
            set;
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("scriptLanguage")]
        public string ScriptLanguage {
            get;
            set;
        }
    }
}
