/*
 * Carries query options for listing records: filters, paging, sorting, column choice, date ranges
 * and data-stage flags. The Columns and Sort setters check their input against regular expressions
 * built from one shared column-name pattern and throw InvalidPropertyException on a mismatch.
 * Every other property is stored as given. SystemColumns lists fixed column names, and FormData
 * starts as "all".
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RenvoVio.WorkflowServer
{
    public class DatabaseOperationsInstanceOptions
    {
        /// <summary>
        /// Only letters and underscores are allowed, with no digits; the star also lets an empty
        /// name match.
        /// </summary>
        private const string ColumnNamePattern = "[_a-zA-Z]*";

        // language=regexp
        private static readonly Regex _columnRegex = new Regex("^" + ColumnNamePattern + "$", RegexOptions.Compiled);

        // language=regexp
        private static readonly Regex _sortRegex = new Regex(
            "^" + ColumnNamePattern + @"(\s+(([aA][sS][cC])|([dD][eE][sS][cC]))?)?$", RegexOptions.Compiled);

        public static readonly string[] SystemColumns = new[]
        {
            "Id",
            "Status",
            "SchemeCode",
            "TenantId",
            "ActivityName",
            "StateName",
            "CreationDate",
            "LastTransitionDate"
        };

        public List<Dictionary<string, object>> Filter { get; set; } = new List<Dictionary<string, object>>();

        private string _sort;
        private string[] _columns;

        public DatabaseOperationsInstanceOptions()
        {
            FormData = "all";
        }

        public string[] Columns
        {
            get => _columns;
            set
            {
                // Each entry is trimmed only for the check. Empty or whitespace-only entries are
                // allowed, and the untrimmed array is what gets stored.
                foreach (var column in value)
                {
                    var cropped = column.Trim();
                    if (!string.IsNullOrEmpty(cropped) && !_columnRegex.IsMatch(cropped))
                        throw new InvalidPropertyException(nameof(Columns));
                }

                _columns = value;
            }
        }

        public List<string> Schemes { get; set; }

        public string SchemeCode { get; set; }

        public string ActivityName { get; set; }

        public string StateName { get; set; }

        public string Search { get; set; }

        public int Skip { get; set; }

        public int Take { get; set; }

        public string Sort
        {
            get => _sort;
            set
            {
                // Null or whitespace skips the check. Otherwise the trimmed text must be a column
                // name, optionally followed by whitespace and asc or desc in any case. For
                // example, "CreationDate DESC" passes, while "CreationDate, Id" throws. The
                // untrimmed value is stored.
                if (!string.IsNullOrWhiteSpace(value) && !_sortRegex.IsMatch(value.Trim()))
                    throw new InvalidPropertyException(nameof(Sort));
                _sort = value;
            }
        }

        public string TenantId { get; set; }

        public string Status { get; set; }

        public DateTime? FromCreationDate { get; set; }

        public DateTime? ToCreationDate { get; set; }

        public DateTime? FromLastTransitionDate { get; set; }

        public DateTime? ToLastTransitionDate { get; set; }

        public Guid? ProcessId { get; set; }

        public string FormData { get; set; }

        public bool DataDraft { get; set; }

        public bool DataInProgress { get; set; }

        public bool DataFinal { get; set; }

        public string IdentityId { get; set; }

        // ReSharper disable once IntroduceOptionalParameters.Global
        private class InvalidPropertyException : Exception
        {
            /// <summary>
            /// With no message given, the text is built from the name, e.g. "Property Sort is
            /// invalid".
            /// </summary>
            public InvalidPropertyException(string propertyName, string message = null)
                : base(message ?? $"Property {propertyName} is invalid")
            {
                PropertyName = propertyName;
            }

            public string PropertyName { get; }
        }
    }
}
