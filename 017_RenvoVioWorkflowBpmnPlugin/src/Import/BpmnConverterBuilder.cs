/*
 * Assembles a BpmnConverter from a tree of visitors. Any visitor can be replaced through the With
 * methods before Build is called. Build fills every unset slot with a default instance and gives
 * the same settings to each visitor. It wires the five node visitors into a FlowElementVisitor and
 * the five flow visitors into a SequenceFlowVisitor. It then initializes the ProcessVisitor with
 * both and wraps it in the converter. The FlowElementVisitor and SequenceFlowVisitor are always
 * created fresh and cannot be replaced.
 */
namespace RenvoVio.Workflow.BpmnPlugin.Import;

public class BpmnConverterBuilder
{
    /// <summary>
    /// These fields stay null until the matching With method is called, and null means Build uses a
    /// default instance.
    /// </summary>
    private TaskNodeVisitor _taskNodeVisitor;
    private GatewayNodeVisitor _gatewayNodeVisitor;
    private EventNodeVisitor _eventNodeVisitor;
    private SubprocessNodeVisitor _subprocessNodeVisitor;
    private CallActivityNodeVisitor _callActivityNodeVisitor;
    private TaskFlowVisitor _taskFlowVisitor;
    private GatewayFlowVisitor _gatewayFlowVisitor;
    private EventFlowVisitor _eventFlowVisitor;
    private SubprocessFlowVisitor _subprocessFlowVisitor;
    private CallActivityFlowVisitor _callActivityFlowVisitor;
    private ProcessVisitor _processVisitor;

    /// <summary>
    /// The constructor is private, so instances come only from Create.
    /// </summary>
    private BpmnConverterBuilder() { }

    public static BpmnConverterBuilder Create()
    {
      return new BpmnConverterBuilder();
    }

    /// <summary>
    /// Each With method replaces the stored visitor, and calling it again overwrites the earlier
    /// choice.
    /// </summary>
    public BpmnConverterBuilder WithCustomTaskNodeVisitor(TaskNodeVisitor customTaskNodeVisitor)
    {
      this._taskNodeVisitor = customTaskNodeVisitor;
      return this;
    }

    public BpmnConverterBuilder WithCustomGatewayNodeVisitor(GatewayNodeVisitor customGatewayNodeVisitor)
    {
      this._gatewayNodeVisitor = customGatewayNodeVisitor;
      return this;
    }

    public BpmnConverterBuilder WithCustomEventNodeVisitor(EventNodeVisitor customEventNodeVisitor)
    {
      this._eventNodeVisitor = customEventNodeVisitor;
      return this;
    }

    public BpmnConverterBuilder WithCustomSubprocessNodeVisitor(SubprocessNodeVisitor customSubprocessNodeVisitor)
    {
      _subprocessNodeVisitor = customSubprocessNodeVisitor;
      return this;
    }

    public BpmnConverterBuilder WithCustomCallActivityNodeVisitor(CallActivityNodeVisitor customCallActivityNodeVisitor)
    {
      _callActivityNodeVisitor = customCallActivityNodeVisitor;
      return this;
    }

    public BpmnConverterBuilder WithCustomTaskFlowVisitor(TaskFlowVisitor customTaskFlowVisitor)
    {
      _taskFlowVisitor = customTaskFlowVisitor;
      return this;
    }

    public BpmnConverterBuilder WithCustomGatewayFlowVisitor(GatewayFlowVisitor customGatewayFlowVisitor)
    {
      _gatewayFlowVisitor = customGatewayFlowVisitor;
      return this;
    }

    public BpmnConverterBuilder WithCustomEventFlowVisitor(EventFlowVisitor customEventFlowVisitor)
    {
      _eventFlowVisitor = customEventFlowVisitor;
      return this;
    }

    public BpmnConverterBuilder WithCustomSubprocessFlowVisitor(SubprocessFlowVisitor customSubprocessFlowVisitor)
    {
      _subprocessFlowVisitor = customSubprocessFlowVisitor;
      return this;
    }

    public BpmnConverterBuilder WithCustomCallActivityFlowVisitor(CallActivityFlowVisitor customCallActivityFlowVisitor)
    {
      _callActivityFlowVisitor = customCallActivityFlowVisitor;
      return this;
    }

    public BpmnConverterBuilder WithCustomProcessVisitor(ProcessVisitor processVisitor)
    {
      this._processVisitor = processVisitor;
      return this;
    }

    /// <summary>
    /// Null settings are passed on as they are, so each visitor later creates its own default
    /// settings object instead of sharing one. A custom visitor instance has its settings
    /// overwritten here on every Build.
    /// </summary>
    public BpmnConverter Build(BpmnConverterSettings settings = null)
    {
      // Each visitor gets its settings before it is wired into a composite visitor below.
      var taskNodeVisitor = _taskNodeVisitor ?? new TaskNodeVisitor();
      taskNodeVisitor.SetSettings(settings);

      var gatewayNodeVisitor = _gatewayNodeVisitor ?? new GatewayNodeVisitor();
      gatewayNodeVisitor.SetSettings(settings);


      var eventNodeVisitor = _eventNodeVisitor ?? new EventNodeVisitor();
      eventNodeVisitor.SetSettings(settings);


      var subprocessNodeVisitor = _subprocessNodeVisitor ?? new SubprocessNodeVisitor();
      subprocessNodeVisitor.SetSettings(settings);


      var callActivityNodeVisitor = _callActivityNodeVisitor ?? new CallActivityNodeVisitor();
      callActivityNodeVisitor.SetSettings(settings);



      var taskFlowVisitor = _taskFlowVisitor ?? new TaskFlowVisitor();
      taskFlowVisitor.SetSettings(settings);


      var gatewayFlowVisitor = _gatewayFlowVisitor ?? new GatewayFlowVisitor();
      gatewayFlowVisitor.SetSettings(settings);


      var eventFlowVisitor = _eventFlowVisitor ?? new EventFlowVisitor();
      eventFlowVisitor.SetSettings(settings);


      var subprocessFlowVisitor = _subprocessFlowVisitor ?? new SubprocessFlowVisitor();
      subprocessFlowVisitor.SetSettings(settings);


      var callActivityFlowVisitor = _callActivityFlowVisitor ?? new CallActivityFlowVisitor();
      callActivityFlowVisitor.SetSettings(settings);

      // Argument order sets the parameter each flow visitor fills: task, gateway, event,
      // subprocess, then call activity.
      var sequenceFlowVisitor = new SequenceFlowVisitor(
          taskFlowVisitor,
          gatewayFlowVisitor,
          eventFlowVisitor,
          subprocessFlowVisitor,
          callActivityFlowVisitor);
      sequenceFlowVisitor.SetSettings(settings);

      // The node visitors go in the same task, gateway, event, subprocess, call activity order.
      var flowElementVisitor = new FlowElementVisitor(
          taskNodeVisitor,
          gatewayNodeVisitor,
          eventNodeVisitor,
          subprocessNodeVisitor,
          callActivityNodeVisitor);
      flowElementVisitor.SetSettings(settings);

      // A custom ProcessVisitor is also given the two composite visitors built here.
      var processVisitor = _processVisitor ?? new ProcessVisitor();

      // Init comes before the converter is created, so every process conversion runs with these
      // visitors in place.
      processVisitor.Init(flowElementVisitor, sequenceFlowVisitor);
      processVisitor.SetSettings(settings);

      return new BpmnConverter(processVisitor);
    }
}
