/*
 * Abstracts storage for inbox, approval history and outbox records, and every member returns a
 * Task. Inbox and history are read both per process, by Guid, and per identity, by string. Each
 * such read has a count method that pairs with a paged list method for sizing pages. The outbox is
 * read only by identity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace RenvoVio.Workflow.Core.Persistence
{
    /// <summary>
    /// A provider for a provider-based UI for PUSH/PULL notification
    /// </summary>
    public interface IApprovalProvider
    {
        Task DropWorkflowInboxAsync(Guid processId);

        Task InsertInboxAsync(List<InboxItem> inboxItems);

        Task<int> GetInboxCountByProcessIdAsync(Guid processId);

        Task<int> GetInboxCountByIdentityIdAsync(string identityId);

        /// <summary>
        /// paging and culture both default to null, and culture appears only on the inbox queries,
        /// not on history or outbox.
        /// </summary>
        Task<List<InboxItem>> GetInboxByProcessIdAsync(Guid processId, Paging paging = null,
            CultureInfo culture = null);

        Task<List<InboxItem>> GetInboxByIdentityIdAsync(string identityId, Paging paging = null,
            CultureInfo culture = null);

        /// <summary>
        /// History is filled one item per call, while inbox items are inserted as a list.
        /// </summary>
        Task FillApprovalHistoryAsync(ApprovalHistoryItem approvalHistoryItem);

        /// <summary>
        /// History can be dropped three ways: empty entries per process, everything per process, or
        /// everything per identity.
        /// </summary>
        Task DropEmptyApprovalHistoryAsync(Guid processId);
        Task DropApprovalHistoryByProcessIdAsync(Guid processId);

        Task DropApprovalHistoryByIdentityIdAsync(string identityId);

        Task<int> GetApprovalHistoryCountByProcessIdAsync(Guid processId);

        Task<int> GetApprovalHistoryCountByIdentityIdAsync(string identityId);

        Task<List<ApprovalHistoryItem>> GetApprovalHistoryByProcessIdAsync(Guid processId, Paging paging = null);

        Task<List<ApprovalHistoryItem>> GetApprovalHistoryByIdentityIdAsync(string identityId, Paging paging = null);

        Task<int> GetOutboxCountByIdentityIdAsync(string identityId);

        Task<List<OutboxItem>> GetOutboxByIdentityIdAsync(string identityId, Paging paging = null);
    }
}
