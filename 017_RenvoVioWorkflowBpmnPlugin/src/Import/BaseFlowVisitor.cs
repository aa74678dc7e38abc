/*
 * Turns BPMN sequence flows into workflow transitions and attaches their triggers: either a
 * command taken from a message reference, or a timer built from a catch event's timer definition.
 * Subclasses call CreateTransition first and pass the returned builder to AddCommand or AddTimer.
 * A rejected message reference or timer definition is logged on the shared converter context and
 * appended to the transition as commentary. The method then returns without adding a trigger, so
 * conversion goes on instead of failing.
 */
using System;
using System.Linq;
using System.Xml;
using RenvoVio.Workflow.BpmnPlugin.Model;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Model.Builder;
namespace RenvoVio.Workflow.BpmnPlugin.Import;

public class BaseFlowVisitor : BaseVisitor
{
    protected ITransitionBuilder CreateTransition(TSequenceFlow flow, BpmnConverterContext context)
    {
        // The source and target activities are looked up in context.Builder by the flow's
        // sourceRef and targetRef ids. The new transition keeps the flow's own Id.
        context.Builder.GetActivity(flow.SourceRef, out var source).GetActivity(flow.TargetRef, out var target);
        var transitionBuilder = context.Builder.CreateTransition(flow.Id, source, target);
        return transitionBuilder;
    }

    protected void AddCommand(TReceiveTask receiveTask, ITransitionBuilder transitionBuilder, BpmnConverterContext context)
    {
      // A task without a MessageRef gives null here, which then has to resolve through FindMessage
      // or no command is created.
      string master = receiveTask.MessageRef?.Name;
      var message = context.FindMessage(master);
      if (message is null)
      {
        string msg =
            $"Receive task '{receiveTask.Id}' has invalid message reference '{master}'. Message will be ignored. Command won't be created.";
        context.LogIssue(msg);
        transitionBuilder.AppendCommentary(msg);
        return;
      }

      // The command is keyed by the resolved message's Name rather than the raw reference text,
      // and then becomes the transition's trigger.
      context.Builder.CreateOrUpdateCommand(message.Name).Ref(out var command);

      transitionBuilder.TriggeredByCommand(command);
    }

    protected void AddCommand(TCatchEvent catchEvent, ITransitionBuilder transitionBuilder, BpmnConverterContext context)
    {
      string commandName = GetCommandName(catchEvent, context);
      if (string.IsNullOrWhiteSpace(commandName))
      {
        string msg =
            $"{catchEvent.GetReadableName()} '{catchEvent.Id}' has invalid message reference. Message will be ignored. Command won't be created.";
        context.LogIssue(msg);
        // Unlike the receive-task overload, the commentary is also written on the activity the
        // transition starts from.
        transitionBuilder.AppendCommentary(msg).UpdateActivity(transitionBuilder.Transition.From).AppendCommentary(msg);
        return;
      }

      context.Builder.CreateOrUpdateCommand(commandName).Ref(out var command);
      transitionBuilder.TriggeredByCommand(command);
    }

    protected void AddTimer(TCatchEvent catchEvent, ITransitionBuilder transitionBuilder, BpmnConverterContext context)
    {
      // GetTimer may already have logged warnings about multi-line text. It returns Unknown when
      // there is no timer definition or none of its elements has text.
      var timer = GetTimer(catchEvent, transitionBuilder, context);

      // Cycle timers are classified by GetTimer, but no branch below builds them, so they are
      // rejected along with Unknown.
      if (timer.Type is BpmnTimerType.Unknown or BpmnTimerType.Cycle)
      {
        string unknownTimerMsg =
            $"{catchEvent.GetReadableName()} '{catchEvent.Id}' has unsupported timer event definition." +
            $" Unsupported timer type is {timer.Type:G}. Timer will be ignored.";
        context.LogIssue(unknownTimerMsg);
        transitionBuilder.AppendCommentary(unknownTimerMsg);
        return;
      }

      // Name is the catch event's Id, so it is null only when the event has no Id.
      if (timer.Name == null)
      {
        string msg =
            $"{catchEvent.GetReadableName()} '{catchEvent.Id}' has invalid timer event definition. Timer name is missing. Timer will be ignored.";
        context.LogIssue(msg);
        transitionBuilder.AppendCommentary(msg);
        return;
      }

      // Value is null when the first text entry is missing, for example a timeDate whose Text
      // collection is empty.
      if (timer.Value == null)
      {
        string msg =
            $"{catchEvent.GetReadableName()} '{catchEvent.Id}' has invalid timer event definition. Timer value is missing. Timer will be ignored.";
        context.LogIssue(msg);
        transitionBuilder.AppendCommentary(msg);
        return;
      }

      try
      {
        // This parse only validates the value, and its result is discarded; Expression values are
        // not checked. Example: PT5M parses as a five-minute TimeSpan, while 5m throws
        // FormatException.
        if (timer.Type == BpmnTimerType.DateTime)
          XmlConvert.ToDateTime(timer.Value, XmlDateTimeSerializationMode.RoundtripKind);
        else if (timer.Type == BpmnTimerType.Interval)
          XmlConvert.ToTimeSpan(timer.Value);
      }
      catch (FormatException)
      {
        string msg =
            $"{catchEvent.GetReadableName()} '{catchEvent.Id}' has invalid timer event definition. Timer value '{timer.Value}' is not valid. Timer will be ignored.";
        context.LogIssue(msg);
        transitionBuilder.AppendCommentary(msg);
        return;
      }

      // The timer definition is named by the catch event Id.
      var timerBuilder = context.Builder.CreateOrUpdateTimer(timer.Name);

      if (timer.Type == BpmnTimerType.DateTime)
      {
        // The stored DateTime's kind follows Settings.DateTimeKind, not the RoundtripKind used
        // during validation. A value outside the three DateTimeKind members throws.
        XmlDateTimeSerializationMode specificationMode = Settings.DateTimeKind switch
        {
            DateTimeKind.Local => XmlDateTimeSerializationMode.Local,
            DateTimeKind.Unspecified => XmlDateTimeSerializationMode.Unspecified,
            DateTimeKind.Utc => XmlDateTimeSerializationMode.Utc,
            _ => throw new ArgumentOutOfRangeException()
        };

        // XmlConvert throws FormatException on a value that is not valid xs:dateTime; such values
        // are rejected above.
        timerBuilder.DateTime(XmlConvert.ToDateTime(timer.Value, specificationMode));
      }
      else if (timer.Type == BpmnTimerType.Interval)
      {
        timerBuilder.Interval(XmlConvert.ToTimeSpan(timer.Value));
      }
      else if (timer.Type == BpmnTimerType.Expression)
      {
        // The expression arrives with its leading '=' characters already stripped by GetTimer.
        timerBuilder.Expression(timer.Value);
      }

      // The reference is taken only after the value is set, and then becomes the transition's
      // trigger.
      timerBuilder.Ref(out var timerDefinition);
      transitionBuilder.TriggeredByTimer(timerDefinition);
    }

    private string GetCommandName(TCatchEvent intermediateCatchEvent, BpmnConverterContext context)
    {
      // Only the first message event definition counts; any later ones are ignored.
      string message = intermediateCatchEvent.EventDefinition.OfType<TMessageEventDefinition>().FirstOrDefault()
          ?.MessageRef?.Name;

      if (message is null) return null;

      var m = context.FindMessage(message);

      // Returns the resolved message's name, or null when the reference does not resolve, which
      // AddCommand treats as an invalid reference.
      return m?.Name;
    }

    private BpmnTimer GetTimer(TCatchEvent intermediateCatchEvent, ITransitionBuilder transitionBuilder,
        BpmnConverterContext context)
    {
      // Only the first timer event definition is considered.
      var timerEventDefinition = intermediateCatchEvent.EventDefinition.OfType<TTimerEventDefinition>().FirstOrDefault();
      if (timerEventDefinition is null)
      {
        return new BpmnTimer { Type = BpmnTimerType.Unknown };
      }

      // Text holds the element's text entries. More than one only produces a warning, and the
      // first entry is still used below.
      if (timerEventDefinition.TimeDate is not null &&
          timerEventDefinition.TimeDate.Text?.Length > 1)
      {
        string unknownTimerMsg =
            $"{intermediateCatchEvent.GetReadableName()} '{intermediateCatchEvent.Id}' has invalid timer event definition." +
            " Timer date has multiple lines. Only first line will be used.";
        context.LogIssue(unknownTimerMsg);
        transitionBuilder.AppendCommentary(unknownTimerMsg);
      }

      if (timerEventDefinition.TimeDuration is not null &&
          timerEventDefinition.TimeDuration.Text?.Length > 1)
      {
        string unknownTimerMsg =
            $"{intermediateCatchEvent.GetReadableName()} '{intermediateCatchEvent.Id}' has invalid timer event definition." +
            " Timer duration has multiple lines. Only first line will be used.";
        context.LogIssue(unknownTimerMsg);
        transitionBuilder.AppendCommentary(unknownTimerMsg);
      }

      // Order matters: timeDate wins over timeDuration, which wins over timeCycle. A first entry
      // starting with '=' turns either of the first two into Expression. Example: a timeDuration
      // of =delay gives Expression, and PT1H gives Interval.
      var timerType = timerEventDefinition switch
      {
        { TimeDate.Text: not null } when timerEventDefinition.TimeDate.Text.FirstOrDefault()
          ?.StartsWith("=") is true => BpmnTimerType.Expression,
        { TimeDate.Text: not null } => BpmnTimerType.DateTime,
        { TimeDuration.Text: not null } when timerEventDefinition.TimeDuration.Text.FirstOrDefault()
          ?.StartsWith("=") is true => BpmnTimerType.Expression,
        { TimeDuration.Text: not null } => BpmnTimerType.Interval,
        { TimeCycle.Text: not null } => BpmnTimerType.Cycle,
        _ => BpmnTimerType.Unknown
      };

      if (timerType == BpmnTimerType.Unknown)
      {
        return new BpmnTimer { Type = BpmnTimerType.Unknown };
      }

      var timer = new BpmnTimer
      {
          Type = timerType,
          Name = intermediateCatchEvent.Id,
          Value = timerEventDefinition switch
          {
              { TimeDate.Text: not null } => timerEventDefinition.TimeDate.Text.FirstOrDefault()?.TrimStart('='),
              { TimeDuration.Text: not null } => timerEventDefinition.TimeDuration.Text.FirstOrDefault()
                  ?.TrimStart('='),
              { TimeCycle.Text: not null } => timerEventDefinition.TimeCycle.Text.FirstOrDefault(),
              _ => null
          }
      };

      return timer;
    }
}
