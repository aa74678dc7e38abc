/*
 * Holds cached string values keyed by string lists for one getter method name, with the time of
 * the last request and an async reader-writer lock for guarding access.
 */
using System;
using System.Collections.Generic;
using Nito.AsyncEx;

namespace RenvoVio.WorkflowServer.Model
{
    public class CallbackCache
    {
        public string GetterMethodName { get; }
        public Dictionary<List<string>, string> Data { get; set; } = new Dictionary<List<string>, string>();
        public DateTime? RequestDate { get; set; }
        public AsyncReaderWriterLock Lock { get; } = new AsyncReaderWriterLock();

        public CallbackCache(string getterMethodName)
        {
            GetterMethodName = getterMethodName;
        }
    }
}
