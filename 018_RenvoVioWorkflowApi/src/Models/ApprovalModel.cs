/*
 * Carries one approval step of a process: the identity, allowed actors, transition states,
 * trigger, ordering and commentary.
 */
using System;
using System.Collections.Generic;

namespace RenvoVio.Workflow.Api.Models
{
    internal record ApprovalModel(
      Guid Id,
      Guid ProcessId,
      string IdentityId,
      List<string> AllowedTo,
      DateTime? TransitionTime,
      long Sort,
      string InitialState,
      string DestinationState,
      string TriggerName,
      string Commentary
    );
}
