/*
 * Holds one process-scheme row as typed properties and maps its eleven columns to and from names
 * for generic persistence code. GetValue boxes the property for a column; RootSchemeId returns
 * null when unset. SetValue converts a raw column value into the matching property. Any unknown
 * name throws ArgumentException in both directions.
 */
using System;

namespace RenvoVio.Workflow.Core.Entities
{
    /// <summary>
    /// Row of "WorkflowProcessScheme": a scheme as built for processes with given defining parameters. SetValue takes null for a NULL column.
    /// </summary>
    public class WorkflowProcessSchemeEntity : IEntity
    {
        public Guid Id { get; set; }

        public string DefiningParameters { get; set; }

        public string DefiningParametersHash { get; set; }

        public string SchemeCode { get; set; }

        public string Scheme { get; set; }

        public bool IsObsolete { get; set; }

        public string RootSchemeCode { get; set; }

        public Guid? RootSchemeId { get; set; }

        public string AllowedActivities { get; set; }

        public string StartingTransition { get; set; }

        public string TenantId { get; set; }

        public object GetValue(string key)
        {
            return key switch
            {
                "Id" => Id,
                "DefiningParameters" => DefiningParameters,
                "DefiningParametersHash" => DefiningParametersHash,
                "SchemeCode" => SchemeCode,
                "Scheme" => Scheme,
                "IsObsolete" => IsObsolete,
                "RootSchemeCode" => RootSchemeCode,
                "RootSchemeId" => RootSchemeId,
                "AllowedActivities" => AllowedActivities,
                "StartingTransition" => StartingTransition,
                "TenantId" => TenantId,
                _ => throw new ArgumentException($"Column {key} does not exist in WorkflowProcessScheme", nameof(key))
            };
        }

        public void SetValue(string key, object value)
        {
            switch (key)
            {
                case "Id":
                    // Null maps to Guid.Empty. A non-Guid value such as a string throws
                    // InvalidCastException.
                    Id = value == null ? Guid.Empty : (Guid)value;
                    break;
                case "DefiningParameters":
                    DefiningParameters = (string)value;
                    break;
                case "DefiningParametersHash":
                    // The hash is stored as given. Nothing here computes it or checks it against
                    // DefiningParameters, so the two can differ if a caller sets only one.
                    DefiningParametersHash = (string)value;
                    break;
                case "SchemeCode":
                    SchemeCode = (string)value;
                    break;
                case "Scheme":
                    // Scheme is kept as the raw text given and is not parsed here. Null stays
                    // null, and a non-string such as DBNull.Value throws InvalidCastException.
                    Scheme = (string)value;
                    break;
                case "IsObsolete":
                    // Convert.ToBoolean maps an integer 0 to false and any other number to true.
                    // The string "True" or "False" is parsed in any case. Null gives false.
                    IsObsolete = Convert.ToBoolean(value);
                    break;
                case "RootSchemeCode":
                    RootSchemeCode = (string)value;
                    break;
                case "RootSchemeId":
                    // RootSchemeId keeps null, unlike Id. A boxed Guid unboxes directly into
                    // Guid?, and a string throws InvalidCastException.
                    RootSchemeId = (Guid?)value;
                    break;
                case "AllowedActivities":
                    // AllowedActivities is kept as one raw string; it is not split or checked
                    // here.
                    AllowedActivities = (string)value;
                    break;
                case "StartingTransition":
                    StartingTransition = (string)value;
                    break;
                case "TenantId":
                    TenantId = (string)value;
                    break;
                default:
                    throw new ArgumentException($"Column {key} does not exist in WorkflowProcessScheme", nameof(key));
            }
        }
    }
}
