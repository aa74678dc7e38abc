namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Collections.ObjectModel;
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tCorrelationKey", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("correlationKey", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCorrelationKey : TBaseElement
    {
        
        private Collection<XmlQualifiedName> _correlationPropertyRef;
        
        public TCorrelationKey()
        {
            this._correlationPropertyRef = new Collection<XmlQualifiedName>();
        }

        [System.Xml.Serialization.XmlElementAttribute("correlationPropertyRef")]
        public Collection<XmlQualifiedName> CorrelationPropertyRef
        {
            get
            {
                return this._correlationPropertyRef;
            }
            private set
            {
                this._correlationPropertyRef = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool CorrelationPropertyRefSpecified
        {
            get
            {
                return this.CorrelationPropertyRef.Count != 0;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }
    }
}
