using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Serialization;

namespace RenvoVio.Workflow.BpmnPlugin.Model
{
    [GeneratedCodeAttribute("XmlSchemaClassGenerator", "2.1.1107.0")]
    [XmlTypeAttribute("tAdHocSubProcess", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
    [XmlRootAttribute("adHocSubProcess", Namespace = "http://www.omg.org/spec/BPMN/20100524/MODEL")]
    public class TAdHocSubProcess : TSubProcess
    {

        [XmlElementAttribute("completionCondition")]
        public TExpression CompletionCondition { get; set; }

        [XmlAttributeAttribute("cancelRemainingInstances")]
        [DefaultValue(true)]
        public bool CancelRemainingInstances
        {
            get { return this._cancelRemainingInstances; }
            set { this._cancelRemainingInstances = value; }
        }

        [XmlAttributeAttribute("ordering")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public TAdHocOrdering OrderingValue { get; set; }

        [XmlIgnore()]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool OrderingValueSpecified { get; set; }

        [XmlIgnore()]
        public TAdHocOrdering? Ordering
        {
            get
            {
                if (this.OrderingValueSpecified)
                {
                    return this.OrderingValue;
                }
                return null;
            }
            set
            {
                this.OrderingValue = value.GetValueOrDefault();
                this.OrderingValueSpecified = value.HasValue;
            }
        }

        [XmlIgnore()]
        private bool _cancelRemainingInstances = true;
    }
}
