using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RenvoVio.Workflow.Plugins.ApproversProvider
{
    /// <summary>
    /// The approvers of one approval round: who may approve, who has approved and how many
    /// approvals complete the round. The BasicPlugin stores it as the persistent process parameter
    /// "Approvers" and reads it back from JSON.
    /// </summary>
    public class Approvers
    {
        /// <summary>
        /// Identity ids allowed to approve, each once.
        /// </summary>
        public List<string> IdentityIds { get; set; } = new List<string>();

        /// <summary>
        /// Identity ids that have approved, in the order of their approvals.
        /// </summary>
        public List<string> ApprovedIdentityIds { get; set; } = new List<string>();

        /// <summary>
        /// Approvals that complete the round; 0 or less means every approver, and a number above
        /// the count of approvers means every approver too.
        /// </summary>
        public int RequiredApprovalsNumber { get; set; }

        [JsonConstructor]
        private Approvers()
        {
        }

        /// <summary>
        /// Starts a round with no approvals; duplicate and empty ids are dropped, so a user listed
        /// by two roles approves once.
        /// </summary>
        public Approvers(List<string> identityIds, int requiredApprovalsNumber = 0)
        {
            IdentityIds = (identityIds ?? new List<string>()).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();
            RequiredApprovalsNumber = requiredApprovalsNumber;
        }

        /// <summary>
        /// True when the number of approvals reaches the required number. A round without
        /// approvers has nobody to wait for and is approved.
        /// </summary>
        [JsonIgnore]
        public bool IsApproved
        {
            get
            {
                var required = RequiredApprovalsNumber <= 0 ? IdentityIds.Count : Math.Min(RequiredApprovalsNumber, IdentityIds.Count);
                return ApprovedIdentityIds.Count(id => IdentityIds.Contains(id)) >= required;
            }
        }

        /// <summary>
        /// Records the approval of a listed identity; a repeated approval or an identity that is
        /// not an approver changes nothing.
        /// </summary>
        public void Approve(string identityId)
        {
            if (IdentityIds.Contains(identityId) && !ApprovedIdentityIds.Contains(identityId))
            {
                ApprovedIdentityIds.Add(identityId);
            }
        }

        /// <summary>
        /// Forgets every approval and keeps the approvers and the required number.
        /// </summary>
        public void Reset()
        {
            ApprovedIdentityIds.Clear();
        }

        /// <summary>
        /// The approvers that can still approve: those who have not approved yet, or nobody once
        /// the round is approved.
        /// </summary>
        public IEnumerable<string> GetAvailiableApprovers()
        {
            if (IsApproved)
            {
                return new List<string>();
            }

            return IdentityIds.Except(ApprovedIdentityIds).ToList();
        }
    }
}
