/*
 * Small response envelopes whose Success flag is fixed by the class chosen: true for the list,
 * item and plain success forms, and false for FailResponse. Every property except
 * FailResponse.Details is get-only and is set in a constructor.
 */
using System;
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer
{
    public class ListSuccessResponse<TItem>
    {
        public ListSuccessResponse(List<TItem> items)
        {
            Items = items;
            Success = true;
        }

        public List<TItem> Items { get; }
        public bool Success { get; }
    }

    public class ItemSuccessResponse<TItem>
    {
        public ItemSuccessResponse(TItem item)
        {
            Item = item;
            Success = true;
        }

        public TItem Item { get; }

        public bool Success { get; }
    }

    public class SuccessResponse
    {
        public SuccessResponse()
        {
            Success = true;
        }

        public SuccessResponse(string message)
        {
            Message = message;
            Success = true;
        }

        public string Message { get; }
        public bool Success { get; }
    }

    public class FailResponse
    {
        public FailResponse(string message)
        {
            Message = message;
            Details = string.Empty;
            Success = false;
        }

        public FailResponse(Exception ex)
        {
            Message = ex.Message;
            // The inner exception message, if any, is placed directly before the stack trace with
            // no separator, as in "InnerException: timeoutStackTrace: ...".
            Details = string.Format("{0}{1}", ex.InnerException != null ? string.Format("InnerException: {0}", ex.InnerException.Message) : string.Empty, string.Format("StackTrace: {0}", ex.StackTrace));
            Success = false;
        }

        public string Message { get; }
        public string Details { get; set; }
        public bool Success { get; }
    }
}
