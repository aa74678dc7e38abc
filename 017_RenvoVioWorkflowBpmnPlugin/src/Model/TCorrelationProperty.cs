namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    using System.Collections.ObjectModel;
    using System.Xml;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [System.Xml.Serialization.XmlTypeAttribute("tCorrelationProperty", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [System.Xml.Serialization.XmlRootAttribute("correlationProperty", Namespace="http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TCorrelationProperty : TRootElement
    {
        
        private Collection<TCorrelationPropertyRetrievalExpression> _correlationPropertyRetrievalExpression;
        
        public TCorrelationProperty()
        {
            this._correlationPropertyRetrievalExpression = new Collection<TCorrelationPropertyRetrievalExpression>();
        }

        [System.Xml.Serialization.XmlElementAttribute("correlationPropertyRetrievalExpression")]
        public Collection<TCorrelationPropertyRetrievalExpression> CorrelationPropertyRetrievalExpression
        {
            get
            {
                return this._correlationPropertyRetrievalExpression;
            }
            private set
            {
                this._correlationPropertyRetrievalExpression = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }
        
        [System.Xml.Serialization.XmlAttributeAttribute("type")]
        public XmlQualifiedName Type { get; set; }
    }
}
