namespace RenvoVio.Workflow.BpmnPlugin.Model {
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tEventBasedGateway", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("eventBasedGateway", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TEventBasedGateway : TGateway {
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private bool _instantiate;
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        private TEventBasedGatewayType _eventGatewayType;
        
        [System.ComponentModel.DefaultValueAttribute(false)]
        [System.Xml.Serialization.XmlAttributeAttribute("instantiate")]
        public bool Instantiate {
            get {
                return this._instantiate;
            }
            set {
                this._instantiate = value;
            }
        }
        
        [System.ComponentModel.DefaultValueAttribute(TEventBasedGatewayType.Exclusive)]
        [System.Xml.Serialization.XmlAttributeAttribute("eventGatewayType")]
        public TEventBasedGatewayType EventGatewayType {
            get {
                return this._eventGatewayType;
            }
            set {
                this._eventGatewayType = value;
            }
        }
    }
}
