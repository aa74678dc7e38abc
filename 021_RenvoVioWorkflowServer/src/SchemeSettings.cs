/*
 * Caches per-scheme flags (delete finalized, don't fill inbox, don't pre-execute, default form,
 * auto start), keyed by scheme code and loaded through DatabaseOperations on a miss or after
 * expiry. The getters check the cache under a reader lock and, on a miss, call
 * AddSchemeSettingsToCacheAsync, which takes the writer lock, checks again, loads and replaces the
 * entry in both dictionaries. Setters write to the database first and then patch an existing cache
 * entry in place. Entries expire by age against ServerSettings.SchemeSettingsCacheTimeout in
 * milliseconds, where -1 means they never expire.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Nito.AsyncEx;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.WorkflowServer.Model;

namespace RenvoVio.WorkflowServer
{
    public sealed class SchemeSettings
    {
        /// <summary>
        /// Cached parameters per scheme code, always kept in step with _cacheTime by
        /// AddSchemeSettingsToCacheAsync.
        /// </summary>
        private readonly Dictionary<string, SchemeExParameters> _cache =
            new Dictionary<string, SchemeExParameters>();

        /// <summary>
        /// UTC time each entry was loaded; KeyNotExpired measures age from it, and setters do not
        /// refresh it.
        /// </summary>
        private readonly Dictionary<string, DateTime> _cacheTime =
            new Dictionary<string, DateTime>();

        /// <summary>
        /// A Nito.AsyncEx lock, so code can await the database load while holding the writer lock.
        /// </summary>
        private readonly AsyncReaderWriterLock _readerWriterLock = new AsyncReaderWriterLock();
        private readonly ServerSettings _serverSettings;

        public SchemeSettings(ServerSettings serverSettings)
        {
            _serverSettings = serverSettings;
        }

        private const string DeleteFinalizedName = "DeleteFinalized";

        private const string DontFillIndoxName = "DontFillIndox";

        private const string DontPreExecute = "DontPreExecute";

        private const string Tags = "Tags";

        private const string DefaultFormName = "DefaultForm";

        private const string AutoStartName = "AutoStart";

        public async Task<bool> GetDeleteFinalizedAsync(WorkflowRuntime wfruntime, string code)
        {
            // The reader lock is released before the fallback, because
            // AddSchemeSettingsToCacheAsync takes the writer lock, and that would wait on this
            // still-held reader.
            using (await _readerWriterLock.ReaderLockAsync())
            {
                if (IsCacheContainsSchemeSettings(code))
                {
                    return _cache[code].deleteFinalized;
                }
            }

            return (await AddSchemeSettingsToCacheAsync(wfruntime, code).ConfigureAwait(false)).deleteFinalized;
        }

        private bool IsCacheContainsSchemeSettings(string code)
        {
            // Both dictionaries are checked first, since KeyNotExpired indexes _cacheTime directly
            // and would throw for a missing key.
            return _cache.ContainsKey(code) && _cacheTime.ContainsKey(code) && KeyNotExpired(code);
        }

        private bool KeyNotExpired(string code)
        {
            // With a timeout of 60000, an entry loaded 30 s ago gives 30000 <= 60000 and is still
            // valid, while one loaded 61 s ago is reloaded; the bound is inclusive.
            if (_serverSettings.SchemeSettingsCacheTimeout != -1)
            {
                var delay = DateTime.UtcNow - _cacheTime[code];
                return delay.TotalMilliseconds <= _serverSettings.SchemeSettingsCacheTimeout;
            }

            return true;
        }

        public async Task<bool> GetDontFillInboxAsync(WorkflowRuntime wfruntime, string code)
        {
            // Same reader-then-writer pattern as GetDeleteFinalizedAsync.
            using (await _readerWriterLock.ReaderLockAsync())
            {
                if (IsCacheContainsSchemeSettings(code))
                {
                    return _cache[code].dontFillInbox;
                }
            }

            return (await AddSchemeSettingsToCacheAsync(wfruntime, code).ConfigureAwait(false)).dontFillInbox;
        }

        public async Task<bool> GetDontPreExecuteAsync(WorkflowRuntime wfruntime, string code)
        {
            // Same reader-then-writer pattern as GetDeleteFinalizedAsync.
            using (await _readerWriterLock.ReaderLockAsync())
            {
                if (IsCacheContainsSchemeSettings(code))
                {
                    return _cache[code].dontPreExecute;
                }
            }

            return (await AddSchemeSettingsToCacheAsync(wfruntime, code).ConfigureAwait(false)).dontPreExecute;
        }

        public async Task SetSchemeSettingAsync(WorkflowRuntime wfruntime, string code, string settingName, string value)
        {
            // Setting names match without regard to case. Tags are not cached, and they are saved
            // only when the persistence provider implements IWorkflowProvider; otherwise the call
            // does nothing.
            if (settingName.Equals(Tags, StringComparison.OrdinalIgnoreCase))
            {
                if (wfruntime.PersistenceProvider is IWorkflowProvider schemeprovider)
                {
                    // Splits on commas without trimming, so "a, b" stores "a" and " b".
                    await schemeprovider.SetSchemeTagsAsync(code, value.Split(',')).ConfigureAwait(false);
                }
            }
            else if (settingName.Equals(DefaultFormName, StringComparison.OrdinalIgnoreCase))
            {
                // The default form is passed as a string with no validation, so it may be empty.
                await SetSchemeSettingInternalAsync(wfruntime, code, DefaultFormName, value).ConfigureAwait(false);
            }
            else
            {
                // Every remaining name needs a boolean value, and this check runs before the name
                // is checked, so an unknown name with an empty value throws this exception rather
                // than NotImplementedException.
                if (string.IsNullOrEmpty(value))
                {
                    throw new Exception("Set 'value' parameter!");
                }

                // bool.TryParse accepts "true" or "FALSE" in any case but rejects "1" or "yes".
                if (!bool.TryParse(value, out var bool_value))
                {
                    throw new Exception("Set correct 'value' parameter!");
                }

                if (settingName.Equals(DeleteFinalizedName, StringComparison.OrdinalIgnoreCase))
                {
                    // Passes the constant rather than the caller's spelling, so the exact-match
                    // switch in SetSchemeSettingInternalAsync finds the case.
                    await SetSchemeSettingInternalAsync(wfruntime, code, DeleteFinalizedName, bool_value).ConfigureAwait(false);
                }
                else if (settingName.Equals(DontFillIndoxName, StringComparison.OrdinalIgnoreCase))
                {
                    await SetSchemeSettingInternalAsync(wfruntime, code, DontFillIndoxName, bool_value)
                       .ConfigureAwait(false);
                }
                else if (settingName.Equals(DontPreExecute, StringComparison.OrdinalIgnoreCase))
                {
                    await SetSchemeSettingInternalAsync(wfruntime, code, DontPreExecute, bool_value).ConfigureAwait(false);
                }
                else if (settingName.Equals(AutoStartName, StringComparison.OrdinalIgnoreCase))
                {
                    await SetSchemeSettingInternalAsync(wfruntime, code, AutoStartName, bool_value).ConfigureAwait(false);
                }
                else
                {
                    throw new NotImplementedException($"Scheme setting {settingName} is not implemented");
                }
            }
        }

        /// <summary>
        /// The value is dynamic, so one method carries both bool and string values, and each field
        /// assignment is bound at run time. A code with no cache entry is not added here, so the
        /// next read loads it from the database.
        /// </summary>
        private async Task SetSchemeSettingInternalAsync(WorkflowRuntime wfruntime, string code, string settingName,
            dynamic value)
        {
            // The database write completes before the lock is taken, so a failing write throws and
            // leaves the cache untouched.
            await DatabaseOperations.SetSchemeSettingAsync(wfruntime, code, settingName, value);
            using (await _readerWriterLock.WriterLockAsync())
            {
                if (_cache.ContainsKey(code))
                {
                    var schemeSettingsEx = _cache[code];
                    switch (settingName)
                    {
                        case DeleteFinalizedName:
                            schemeSettingsEx.deleteFinalized = value;
                            break;
                        case DontFillIndoxName:
                            schemeSettingsEx.dontFillInbox = value;
                            break;
                        case DontPreExecute:
                            schemeSettingsEx.dontPreExecute = value;
                            break;
                        case AutoStartName:
                            schemeSettingsEx.autoStart = value;
                            break;
                        case DefaultFormName:
                            schemeSettingsEx.defaultForm = value;
                            break;
                    }

                    // Stores the entry back, so the change holds whether SchemeExParameters is a
                    // value or a reference type.
                    _cache[code] = schemeSettingsEx;
                }
            }
        }

        private async Task<SchemeExParameters> AddSchemeSettingsToCacheAsync(WorkflowRuntime wfruntime, string code)
        {
            using (await _readerWriterLock.WriterLockAsync())
            {
                // Checks again under the writer lock, because another caller may have loaded this
                // code after the reader lock was released.
                if (IsCacheContainsSchemeSettings(code))
                {
                    return _cache[code];
                }

                var scheme = await DatabaseOperations.GetSchemeAsync(wfruntime, code).ConfigureAwait(false);
                // A scheme the database does not return is cached as default-constructed
                // parameters, so a missing scheme is not looked up again until the entry expires.
                var schemeparams = scheme == null
                    ? new SchemeExParameters()
                    : new SchemeExParameters
                        {
                            deleteFinalized = scheme.DeleteFinalized,
                            dontFillInbox = scheme.DontFillIndox,
                            dontPreExecute = scheme.DontPreExecute,
                            defaultForm = scheme.DefaultForm,
                            autoStart = scheme.AutoStart
                        };
                // An expired entry is still present, so it is removed first; otherwise
                // Dictionary.Add would throw on the duplicate key.
                if (_cache.ContainsKey(code))
                {
                    _cache.Remove(code);
                }

                if (_cacheTime.ContainsKey(code))
                {
                    _cacheTime.Remove(code);
                }

                _cache.Add(code, schemeparams);
                _cacheTime.Add(code, DateTime.UtcNow);
                return schemeparams;
            }
        }
    }
}
