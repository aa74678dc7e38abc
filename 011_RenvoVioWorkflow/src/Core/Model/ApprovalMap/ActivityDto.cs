/*
 * Flattened view of one scheme activity for an approval map: name, state, initial and final flags,
 * nesting level and a state name localized for the current culture. AddIfNotExistsTo keeps a
 * single DTO per activity name in a dictionary shared by the caller.
 */
using System.Collections.Generic;
using System.Globalization;

namespace RenvoVio.Workflow.Core.Model.ApprovalMap
{
    public class ActivityDto
    {
        public string Activity { get; set; }
        public string State { get; set; }
        /// <summary>
        /// Starts empty; the constructor does not fill it.
        /// </summary>
        public List<TransitionDto> Transitions { get; } = new List<TransitionDto>();

        public bool IsCurrent { get; set; }
        public bool IsFinal { get; set; }
        public bool IsInitial { get; set; }
        public int? SubprocessLevel { get; set; }
        public string LocalizedState { get; set; }

        private ActivityDto()
        {
        }

        public ActivityDto(ActivityDefinition activity, ProcessDefinition scheme)
        {
            Activity = activity.Name;
            State = activity.State;
            IsFinal = activity.IsFinal;
            IsInitial = activity.IsInitial;
            SubprocessLevel = activity.NestingLevel;
            // A null or empty state gives "" without asking the scheme for a localized name.
            LocalizedState = string.IsNullOrEmpty(activity.State)
                ? ""
                : scheme.GetLocalizedStateName(activity.State, CultureInfo.CurrentCulture);
        }

        public static bool AddIfNotExistsTo(Dictionary<string, ActivityDto> result, ActivityDefinition activity, ProcessDefinition scheme, out ActivityDto activityDto)
        {
            if (activity == null)
            {
                activityDto = null;
                return false;
            }

            // An existing entry under this name is returned unchanged, and no new DTO is built;
            // the method returns false only for a null activity.
            if (result.TryGetValue(activity.Name, out activityDto))
                return true;

            activityDto = new ActivityDto(activity, scheme);

            result[activityDto.Activity] = activityDto;

            return true;
        }
    }
}
