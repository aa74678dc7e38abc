/*
 * Converts callback method names to and from the CallbackMethod enum and sorts each member into
 * one of three families. Name-listing members map to CallbackNameType, members that invoke one
 * named callback map to CallbackMethodType, and event members map to CallbackEventType. Each
 * mapping covers only its own family and throws ArgumentOutOfRangeException for any other member.
 */
using System;

namespace RenvoVio.WorkflowServer.Callback
{
    public static class CallbackMethodExtensions
    {
        /// <summary>
        /// Matching ignores case, so "getactions" and "GetActions" give the same member. An unknown
        /// or null string throws rather than returning a value.
        /// </summary>
        public static CallbackMethod ParseCallbackMethod(this string value)
        {
            return Enum.Parse<CallbackMethod>(value, true);
        }
        
        /// <summary>
        /// Non-throwing counterpart of ParseCallbackMethod: it returns false for a null or
        /// unrecognized string and leaves callbackMethod at the enum's default.
        /// </summary>
        public static bool TryParseCallbackMethod(this string value, out CallbackMethod callbackMethod)
        {
            return Enum.TryParse(value, true, out callbackMethod);
        }
        
        public static string ToSettingsKey(this CallbackMethod callbackMethod)
        {
            // Produces the lower-cased member name, for example GetActions gives "getactions".
            // ParseCallbackMethod turns that key back into the same member.
            return callbackMethod.ToString("G").ToLower();
        }

        public static CallbackNameType ToCallbackNameType(this CallbackMethod callbackMethod)
        {
            return callbackMethod switch
            {
                CallbackMethod.GetActions => CallbackNameType.Action,
                CallbackMethod.GetConditions => CallbackNameType.Condition,
                CallbackMethod.GetRules => CallbackNameType.Rule,
                CallbackMethod.GetParameterNames => CallbackNameType.Parameter,
                _ => throw new ArgumentOutOfRangeException(nameof(callbackMethod), callbackMethod, null)
            };
        }
        
        public static CallbackMethodType ToCallbackMethodType(this CallbackMethod callbackMethod)
        {
            // Both CheckRule and GetIdentities serve rules, and they are kept apart as RuleCheck
            // and RuleGet.
            return callbackMethod switch
            {
                CallbackMethod.ExecuteAction => CallbackMethodType.Action,
                CallbackMethod.ExecuteCondition => CallbackMethodType.Condition,
                CallbackMethod.CheckRule => CallbackMethodType.RuleCheck,
                CallbackMethod.GetIdentities => CallbackMethodType.RuleGet,
                CallbackMethod.SetParameter => CallbackMethodType.ParameterSet,
                CallbackMethod.GetParameter => CallbackMethodType.ParameterGet,
                _ => throw new ArgumentOutOfRangeException(nameof(callbackMethod), callbackMethod, null)
            };
        }
        
        public static CallbackEventType ToCallbackEventType(this CallbackMethod callbackMethod)
        {
            return callbackMethod switch
            {
                CallbackMethod.Generate => CallbackEventType.Generate,
                CallbackMethod.ProcessLog => CallbackEventType.ProcessLog,
                CallbackMethod.ProcessActivityChanged => CallbackEventType.ProcessActivityChanged,
                CallbackMethod.ProcessStatusChanged => CallbackEventType.ProcessStatusChanged,
                _ => throw new ArgumentOutOfRangeException(nameof(callbackMethod), callbackMethod, null)
            };
        }
    }
}
