namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tGateway", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("gateway", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TComplexGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TEventBasedGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TExclusiveGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TInclusiveGateway))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(TParallelGateway))]
    public class TGateway : TFlowNode {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private TGatewayDirection _gatewayDirection;
        
        [System.ComponentModel.DefaultValueAttribute(TGatewayDirection.Unspecified)]
        [System.Xml.Serialization.XmlAttributeAttribute("gatewayDirection")]
        public TGatewayDirection GatewayDirection {
            get {
                return this._gatewayDirection;
            }
            set {
                this._gatewayDirection = value;
            }
        }
    }
}
