/*
 * Holds the parameters of one ProcessInstance in a list matched by name with ordinal comparison.
 * Lookup, setting, removal and scheme initialisation go to a ProcessInstanceParametersProcessor
 * built from this collection and the owner. The add methods work on the list directly and replace
 * any existing entry with the same name. The synchronous Get and Set methods block on their async
 * counterparts through Result or Wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Async;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Persistence;
using RenvoVio.Workflow.Core.Helpers;
using RenvoVio.Workflow.Core.Runtime.ParameterResolverProcessor;

namespace RenvoVio.Workflow.Core.Model
{
    public sealed class ParametersCollection : IEnumerable<ParameterDefinitionWithValue>
    {
        private readonly ProcessInstanceParametersProcessor _parametersProcessor;
        private readonly List<ParameterDefinitionWithValue> _parameters;
        /// <summary>
        /// The given list is kept by reference, not copied, so later changes through either
        /// reference are seen by both.
        /// </summary>
        public ParametersCollection(List<ParameterDefinitionWithValue> parameters, ProcessInstance owner)
        {
            _parametersProcessor = new ProcessInstanceParametersProcessor(this, owner ?? throw new ArgumentNullException(nameof(owner)));
            _parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        }
        /// <summary>
        /// Unlike the list overload, this one copies the sequence into a new list with ToList.
        /// </summary>
        public ParametersCollection(IEnumerable<ParameterDefinitionWithValue> parameters, ProcessInstance owner)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            _parametersProcessor = new ProcessInstanceParametersProcessor(this, owner ?? throw new ArgumentNullException(nameof(owner)));
            _parameters = parameters.ToList();
        }
        
        public ParametersCollection(ProcessInstance owner)
        {
            _parametersProcessor = new ProcessInstanceParametersProcessor(this, owner ?? throw new ArgumentNullException(nameof(owner)));
            _parameters = new List<ParameterDefinitionWithValue>();
        }

        public IEnumerator<ParameterDefinitionWithValue> GetEnumerator()
        {
            return _parameters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void AddParameter(ParameterDefinitionWithValue parameter)
        {
            // Matching is ordinal, so names that differ only in case stay separate parameters.
            _parameters.RemoveAll(p => p.Name.Equals(parameter.Name, StringComparison.Ordinal));
            _parameters.Add(parameter);
        }

        public void AddParameters(IEnumerable<ParameterDefinitionWithValue> parameters)
        {
            // Every existing entry whose name appears in the incoming set is removed, then all
            // incoming items are appended. The incoming sequence is enumerated once per existing
            // entry and again by AddRange, so a lazily evaluated sequence is run repeatedly.
            _parameters.RemoveAll(ep => parameters.Count(p => p.Name.Equals(ep.Name, StringComparison.Ordinal)) > 0);
            _parameters.AddRange(parameters);
        }

        public void ReplaceParameters(List<ParameterDefinitionWithValue> parameters)
        {
            // After Clear nothing can match in AddParameters, so this just copies the given items
            // into the collection.
            _parameters.Clear();
            AddParameters(parameters);
        }

        public bool IsParameterExisting(string name)
        {
            return _parametersProcessor.IsParameterExisting(name);
        }

        public ParameterDefinitionWithValue GetParameter(string name) 
        {
			// Blocks on the async lookup through Result; a failure surfaces wrapped in an
			// AggregateException.
			return GetParameterAsync(name).Result;	            
        }
		public Task<ParameterDefinitionWithValue> GetParameterAsync(string name)
		{
			return _parametersProcessor.GetParameterAsync(name);
		}

        public T GetParameter<T>(string name)
        {
			return GetParameterAsync<T>(name).Result;
        }
		public Task<T> GetParameterAsync<T>(string name)
		{
			return _parametersProcessor.GetParameterAsync<T>(name);
		}

		public void SetParameter<T>(string name, T value, ParameterPurpose purposeIfMissing = ParameterPurpose.Temporary)
        {
			// Blocks through Wait, so an exception from the processor arrives wrapped in an
			// AggregateException.
			SetParameterAsync(name, value, purposeIfMissing).Wait();
        }
		public Task SetParameterAsync<T>(string name, T value, ParameterPurpose purposeIfMissing = ParameterPurpose.Temporary)
		{
			return _parametersProcessor.SetParameterAsync(name, value, purposeIfMissing);
		}

        public void SetImplicitSerializedParameter(string name, string value, ParameterPurpose purposeIfMissing = ParameterPurpose.Temporary)
        {
			_parametersProcessor.SetImplicitSerializedParameter(name, value, purposeIfMissing);
        }

        public void RemoveParameter(string name, bool removeFromCollection = false)
        {
            if (removeFromCollection)
            {
                // Dotted names denote part of a parameter and are refused on this path, because
                // the list stores whole parameters only.
                if (name.Contains("."))
                {
                    throw new Exception("It is not possible to remove partial parameter from collection. Use parameter name only.");
                }

                // Only the first ordinal match is removed; an absent name is ignored.
                var parameter = _parameters.FirstOrDefault(p => p.Name.Equals(name, StringComparison.Ordinal));
                if (parameter != null)
                {
                    _parameters.Remove(parameter);
                }
            }
            else
            {
                // Without removeFromCollection, the name, dotted or not, is handed to the
                // processor unchanged.
                _parametersProcessor.RemoveParameter(name);
            }
        }

        public void InitPersistenceParametersFromScheme()
        {
            _parametersProcessor.InitPersistenceParametersFromScheme();
        }
    }
}
