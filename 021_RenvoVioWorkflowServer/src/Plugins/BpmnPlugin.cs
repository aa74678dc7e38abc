/*
 * Exposes the library's BPMN plugin under the server's plugins namespace.
 */
using RenvoVio.Workflow.BpmnPlugin.Import;

#pragma warning disable CS1591


namespace RenvoVio.WorkflowServer.Plugins {
    public class BpmnPlugin : RenvoVio.Workflow.BpmnPlugin.BpmnPlugin {
        /// <summary>
        /// The cast binds null to the base constructor that takes a BpmnConverter.
        /// </summary>
        public BpmnPlugin() : base((BpmnConverter)null) { }
	}
}
