namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tGlobalBusinessRuleTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("globalBusinessRuleTask", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TGlobalBusinessRuleTask : TGlobalTask {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private string _implementation = "##unspecified";
        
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
