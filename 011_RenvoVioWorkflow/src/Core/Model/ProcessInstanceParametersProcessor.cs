/*
 * Reads, writes and removes process parameters by name, where a dotted name such as
 * "Order.Customer" addresses a property path inside the parameter named by the part before the
 * first dot. Each public call first splits the name, then looks the root up in the owning
 * collection, falling back to an entry whose name is the whole dotted string. Values are kept as
 * typed objects, DynamicParameter trees, or raw JSON strings typed as UnknownParameterType, and
 * path access converts them to DynamicParameter, caching that form on the definition. Names the
 * collection lacks are served by the process instance's external parameters provider, and values
 * read from it are added to the collection as temporary parameters.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model
{
    /// <summary>
    /// Essentially it is WorkflowParametersCollection but specialized to work with a parameters collection that owned by a specific ProcessInstance
    /// </summary>
    internal sealed class ProcessInstanceParametersProcessor
    {
        /// <summary>
        /// The collection whose entries are looked up, mutated, added and removed by every method
        /// here.
        /// </summary>
        private readonly ParametersCollection _collectionOwner;
        /// <summary>
        /// Supplies the process scheme, which holds declared parameters and initial values, and the
        /// external parameters provider used for names the collection lacks.
        /// </summary>
        private readonly ProcessInstance _processInstanceOwner;
        /// <summary>
        /// The constructor sets this to true, so the scheme lookups guarded by it run whenever an
        /// instance exists.
        /// </summary>
        private readonly bool _hasProcessInstance;

        public ProcessInstanceParametersProcessor(ParametersCollection collectionOwner, ProcessInstance processInstanceOwner)
        {
            // Both owners are required; a null for either throws ArgumentNullException before any
            // field is left half set.
            _collectionOwner = collectionOwner ?? throw new ArgumentNullException(nameof(collectionOwner));
            _processInstanceOwner = processInstanceOwner ?? throw new ArgumentNullException(nameof(processInstanceOwner));
            _hasProcessInstance = true;
        }

        /// <summary>
        /// Answers whether a name, with or without a path, resolves to a non-null value in the
        /// collection. It does not consult the external provider.
        /// </summary>
        public bool IsParameterExisting(string name)
        {
            // Null or empty names cannot be split, so they never exist.
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            var (parameterName, parameterPath, containsPath) = SplitParameterName(name);
            // A name such as "Order." splits into root "Order" and an empty path, and is rejected
            // here rather than treated as the whole parameter.
            if (string.IsNullOrWhiteSpace(parameterName) || containsPath && string.IsNullOrWhiteSpace(parameterPath))
            {
                return false;
            }

            // The collection check only counts entries with a non-null value. When the literal
            // dotted name matched (usePath true), the answer is final and the path is not walked.
            var (existsInCollection, usePath) = IsParameterExistingInternal(parameterName, name);
            if (!containsPath || !existsInCollection || usePath)
            {
                return existsInCollection;
            }

            //use propertyPath
            var parameterDefinition = GetParameterInternal(parameterName, name).parameter;
            // The path is resolved against the stored value. How that value is converted to a
            // DynamicParameter depends on its shape.
            switch (parameterDefinition.Value)
            {
                case null:
                    return false;
                case DynamicParameter dynamicParameter:
                    return dynamicParameter.HasProperty(parameterPath, true);
                // A raw JSON string of unknown type is parsed once. The parsed tree is cached on
                // the definition, so repeated checks reuse it.
                case string stringValue when parameterDefinition.Type == typeof(UnknownParameterType):
                {
                    var value =
                        parameterDefinition.GetOrAddToDynamicParameterValueCache(() => DynamicParameter.ParseJson(stringValue));
                    if (value is DynamicParameter dynamicParameter)
                    {
                        return dynamicParameter.HasProperty(parameterPath, true);
                    }

                    break;
                }
                default:
                {
                    // A typed object is converted to a DynamicParameter, which is also cached. A
                    // string of unknown type that did not parse into a DynamicParameter also lands
                    // here and is not converted.
                    if(parameterDefinition.Type != typeof(UnknownParameterType))
                    {
                       var value = parameterDefinition.GetOrAddToDynamicParameterValueCache(()=> DynamicParameter.ConvertFrom(parameterDefinition.Value));
                       if(value is DynamicParameter dynamicParameter)
                            return dynamicParameter.HasProperty(parameterPath, true);
                    }                    
                    break;
                }
            }

            // Reached when the value cannot be viewed as a DynamicParameter, so the path cannot
            // exist.
            return false;
        }

        /// <summary>
        /// Clears a value rather than deleting the collection entry: a whole parameter is set to
        /// null, and a path has its property set to null inside the stored value. Names that do not
        /// resolve, or that hold null, are ignored.
        /// </summary>
        public void RemoveParameter(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // Resolution here also handles the case where the collection holds the literal dotted
            // name. That case comes back with containsPath false, so the whole entry is cleared.
            var (parameter, parameterNameInfo) = GetParameterDefinitionAndInfo(name);
            if (parameter == null)
            {
                return;
            }

            var (parameterName, parameterPath, containsPath) = parameterNameInfo;
            switch (parameter.Value)
            {
                case null:
                    return;

                default:
                {
                    // External parameters are owned by the provider, so they cannot be cleared
                    // locally.
                    if (parameter.IsExternal)
                    {
                        throw new Exception("It is not possible to remove the external parameter");
                    }

                    if (!containsPath)
                    {
                        parameter.Value = null;
                        return;
                    }

                    // For an implicit parameter stored as a JSON string, the string is parsed
                    // fresh, the property is nulled, and the JSON is written back. The value
                    // therefore stays a string.
                    if (parameter.IsImplicit && parameter.Value is string stringValue &&
                        DynamicParameter.ParseJson(stringValue) is DynamicParameter parsed)
                    {
                        if (parsed.HasProperty(parameterPath, true))
                        {
                            parsed.SetProperty(parameterPath, null);
                            parameter.Value = parsed.SerializeToJson();
                        }

                        return;
                    }

                    // A DynamicParameter value is changed in place, so no assignment happens.
                    // MarkAsDirty is what records the change.
                    if (parameter.Value is DynamicParameter exists)
                    {
                        if (exists.HasProperty(parameterPath, true))
                        {
                            exists.SetProperty(parameterPath, null);
                            parameter.MarkAsDirty();
                        }

                        return;
                    }

                    // Any other object is converted, the property is nulled, and the tree is
                    // restored to the parameter's declared type before being assigned back. For
                    // example, a typed order object loses one field but remains an order object.
                    if (DynamicParameter.ConvertFrom(parameter.Value) is DynamicParameter created)
                    {
                        if (created.HasProperty(parameterPath, true))
                        {
                            created.SetProperty(parameterPath, null);
                            parameter.Value = created.Restore(parameter.Type);
                        }

                        return;
                    }

                    throw new Exception($"Can't remove {parameterPath} from {parameterName} of type {parameter.Value.GetType()}");
                }
            }
        }

        /// <summary>
        /// Splits the name and finds its definition. When only the literal dotted name matched, the
        /// name is reinterpreted as a plain parameter name with no path, so "a.b" stored as its own
        /// entry is read whole.
        /// </summary>
        private (ParameterDefinitionWithValue parameter, (string parameterName, string parameterPath, bool containsPath) nameInfo) GetParameterDefinitionAndInfo(string name)
        {
            var (parameterName, parameterPath, containsPath) = SplitParameterName(name);
            var (parameter, partialNameConflict) = GetParameterInternal(parameterName, name);
            if (partialNameConflict)
            {
                parameterName = name;
                parameterPath = null;
                containsPath = false;
            }

            return (parameter, (parameterName, parameterPath, containsPath));
        }

        /// <summary>
        /// Returns the definition for a name, fetching it from the external provider when the
        /// collection lacks it. For a dotted name it returns a synthetic definition holding just
        /// the addressed property.
        /// </summary>
        public async Task<ParameterDefinitionWithValue> GetParameterAsync(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Can't be null or empty", nameof(name));
            }

            var (parameter, parameterNameInfo) = GetParameterDefinitionAndInfo(name);
            var (_, _, containsPath) = parameterNameInfo;

            // Only a name the collection lacks reaches the provider. A fetched value is added to
            // the collection, so later calls find it locally.
            parameter ??= await GetAndAddExternalParameterAsync(parameterNameInfo).ConfigureAwait(false);

            if (parameter == null)
            {
                return null;
            }

            if (!containsPath)
            {
                return parameter;
            }

            // Example: "Order.Customer.Name" gives a clone of the "Order" definition named "Name",
            // holding that property's value and typed by its runtime type.
            return GetPartialParameterDefinitionWithValue(parameter, parameterNameInfo);
        }

        /// <summary>
        /// Builds a detached clone describing one property inside a parameter. Nothing is written
        /// to the collection, and changing the clone does not affect the stored parameter.
        /// </summary>
        private ParameterDefinitionWithValue GetPartialParameterDefinitionWithValue(
            ParameterDefinitionWithValue parameterDefinitionWithValue,
            (string parameterName, string parameterPath, bool containsPath) parameterNameInfo)
        {
            var (_, parameterPath, _) = parameterNameInfo;
            // Reuses the generic reader with object, so every value shape (JSON string, typed
            // object, DynamicParameter) goes through the same path resolution.
            var parameterValue = GetParameterInternal<object>(parameterDefinitionWithValue, parameterNameInfo);
            if (parameterValue == null)
            {
                // A missing or null property yields null, not a definition, because the clone's
                // type would otherwise have to come from a null value.
                return null;
            }

            var result = parameterDefinitionWithValue.Clone();
            result.Name = GetLastFromPath(parameterPath);
            result.Value = parameterValue;
            result.Type = parameterValue.GetType();
            return result;
        }

        /// <summary>
        /// Looks the root name up in the external provider and, if it yields a non-null value,
        /// stores it as a temporary parameter. The stored definition's type is the value's runtime
        /// type.
        /// </summary>
        private async Task<ParameterDefinitionWithValue> GetAndAddExternalParameterAsync((string parameterName, string parameterPath, bool containsPath) parameterNameInfo)
        {
            var (parameterName, _, _) = parameterNameInfo;
            // System parameters are never requested from the provider. A missing provider counts
            // as not having the parameter.
            var hasExternal = !DefaultDefinitions.IsSystemParameter(parameterName) &&
                              _processInstanceOwner?.ExternalParametersProvider?.HasExternalParameter(parameterName,
                                  _processInstanceOwner.GetSchemeCodeForActionCall(), _processInstanceOwner) == true;

            if (!hasExternal)
            {
                return null;
            }

            var value = await GetExternalParameterAsync(parameterName).ConfigureAwait(false);
            // A null from the provider adds nothing, so the next lookup asks the provider again.
            if (value == null)
            {
                return null;
            }

            var parameterDefinition = new ParameterDefinition
                {Name = parameterName, Type = value.GetType(), Purpose = ParameterPurpose.Temporary};
            var definitionWithValue = ParameterDefinition.Create(parameterDefinition, value);
            // Remembering the provider's original type lets later path writes restore a
            // DynamicParameter to that type before writing back to the provider.
            definitionWithValue.OriginalExternalParameterType = value.GetType();
            _collectionOwner.AddParameter(definitionWithValue);

            return definitionWithValue;
        }

        /// <summary>
        /// Each call asks the provider whether the name is served asynchronously, then uses the
        /// matching async or sync getter. The scheme code for action calls is passed to that check.
        /// </summary>
        private async Task<object> GetExternalParameterAsync(string parameterName)
        {
            var schemeCodeForActionCall = _processInstanceOwner.GetSchemeCodeForActionCall();
            if (_processInstanceOwner.ExternalParametersProvider.IsGetExternalParameterAsync(parameterName,
                schemeCodeForActionCall,
                _processInstanceOwner))
            {
                return await _processInstanceOwner.ExternalParametersProvider
                    .GetExternalParameterAsync(parameterName, _processInstanceOwner)
                    .ConfigureAwait(false);
            }

            return _processInstanceOwner.ExternalParametersProvider.GetExternalParameter(parameterName,
                _processInstanceOwner);
        }

        /// <summary>
        /// Typed read of a parameter or a path inside it, falling back to the external provider for
        /// names the collection lacks. A missing parameter or null value yields default(T).
        /// </summary>
        public async Task<T> GetParameterAsync<T>(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Can't be null or empty", nameof(name));
            }

            var (parameter, parameterNameInfo) = GetParameterDefinitionAndInfo(name);
            parameter ??= await GetAndAddExternalParameterAsync(parameterNameInfo).ConfigureAwait(false);
            var result = GetParameterInternal<T>(parameter, parameterNameInfo);
            // When a persistent, explicit parameter is handed out as a mutable reference type, it
            // is marked dirty. Changes made through the returned object are then saved even
            // without a set call. Value types and strings are copies, so they are skipped.
            if (result != null && parameter != null && parameter.Purpose == ParameterPurpose.Persistence &&
                !parameter.IsImplicit && !typeof(T).IsValueType && typeof(T) != typeof(string))
            {
                parameter.MarkAsDirty();
            }

            return result;
        }

        /// <summary>
        /// Converts a stored value to T, walking the path when there is one. A null definition or
        /// null value gives default(T). Conversions to DynamicParameter are cached on the
        /// definition when one is present.
        /// </summary>
        private static T GetParameterInternal<T>(ParameterDefinitionWithValue parameterDefinitionWithValue,
            (string parameterName, string parameterPath, bool containsPath) nameInfo)
        {
            var (parameterName, parameterPath, containsPath) = nameInfo;
            var value = parameterDefinitionWithValue?.Value;
            var definitionWithValueType = parameterDefinitionWithValue?.Type;
            // With no declared type, the runtime type of the value is used. The value is non-null
            // past the switch below, so a type is then always known.
            definitionWithValueType ??= parameterDefinitionWithValue?.Value?.GetType();
            switch (value)
            {
                case null:
                    return default;

                default:
                {
                    if (definitionWithValueType == null)
                    {
                        throw new Exception("Can't get " + parameterName + ". Type is unknown.");
                    }

                    if (value is string valueStr)
                    {
                        // A whole implicit JSON string requested as object is returned as a parsed
                        // DynamicParameter tree. Any other T is deserialized directly from the
                        // JSON.
                        if (!containsPath && definitionWithValueType == typeof(UnknownParameterType))
                        {
                            if (typeof(T) == typeof(object))
                            {
                                return (T) DynamicParameter.ParseJson(valueStr);
                            }

                            return ParametersSerializer.Deserialize<T>(valueStr);
                        }

                        Func<object> getDynamicFunc =
                            () => DynamicParameter.ParseJson(valueStr);

                        // A path into an implicit JSON string is resolved on the cached parsed
                        // tree. JSON that does not parse into a DynamicParameter throws.
                        if (containsPath && definitionWithValueType == typeof(UnknownParameterType))
                        {
                            var pstr = parameterDefinitionWithValue != null
                                ? parameterDefinitionWithValue.GetOrAddToDynamicParameterValueCache(getDynamicFunc)
                                : getDynamicFunc();
                            if (pstr is DynamicParameter todynamic)
                            {
                                return (T) todynamic.GetProperty(parameterPath);
                            }

                            throw new Exception(
                                $"Can't get {parameterPath} from {parameterName} of type {pstr?.GetType()}");
                        }
                    }

                    // Past this point a string value has a known type and is handled like any
                    // other object.
                    Func<object> objToDynamic = () => DynamicParameter.ConvertFrom(value);
                    // Requesting the whole value as DynamicParameter when it is stored as
                    // something else returns the cached converted tree, not a new conversion on
                    // every call.
                    if (!containsPath && typeof(T) == typeof(DynamicParameter) &&
                        definitionWithValueType != typeof(DynamicParameter))
                    {
                        return (T)(parameterDefinitionWithValue != null
                            ? parameterDefinitionWithValue.GetOrAddToDynamicParameterValueCache(objToDynamic)
                            : objToDynamic());
                    }

                    // A stored DynamicParameter read whole as another type is rebuilt as T with
                    // Restore. Example: a tree read as an order class becomes an order object.
                    if (value is DynamicParameter dynamicParameter && !containsPath &&
                        typeof(T) != typeof(DynamicParameter))
                    {
                        return (T) dynamicParameter.Restore(typeof(T));
                    }

                    if (!containsPath)
                    {
                        // A whole value read as its own type, or a base type, is a plain cast. An
                        // unrelated T fails with InvalidCastException.
                        return (T) value;
                    }

                    if (value is DynamicParameter exists)
                    {
                        return (T) exists.GetProperty(parameterPath);
                    }

                    // A typed object read by path is converted to a DynamicParameter once, and the
                    // cached tree serves later path reads.
                    var toDynamic = parameterDefinitionWithValue != null
                        ? parameterDefinitionWithValue.GetOrAddToDynamicParameterValueCache(objToDynamic)
                        : objToDynamic();
                    if (toDynamic is DynamicParameter toDynamicParameter)
                    {
                        return (T) toDynamicParameter.GetProperty(parameterPath);
                    }

                    throw new Exception(
                        $"Can't get {parameterPath} from {parameterName} of type {toDynamic?.GetType()}");
                }
            }
        }

        /// <summary>
        /// Writes a value to a parameter or to a path inside it. An unknown name is created
        /// according to the scheme and provider, or with purposeIfMissing. An existing name is
        /// updated in the collection or, for external parameters, in the provider.
        /// </summary>
        public async Task SetParameterAsync<T>(string name, T value,
            ParameterPurpose purposeIfMissing = ParameterPurpose.Temporary)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Can't be null or empty", nameof(name));
            }

            var (parameterDefinition, parameterNameInfo) = GetParameterDefinitionAndInfo(name);

            // For T == object, the value's runtime type is used. Example:
            // SetParameterAsync<object>("x", 5) records Int32, while a null value falls back to
            // object.
            var valueTypeFromValue = typeof(T) == typeof(object)
                ? (value == null ? null : value.GetType())
                : typeof(T);
            var realValueType = valueTypeFromValue ?? typeof(T);

            if (parameterDefinition == null)
            {
                await AddNewParameterInternalAsync(value, purposeIfMissing, parameterNameInfo, realValueType)
                    .ConfigureAwait(false);
                return;
            }

            await UpdateExistingParameterInternalAsync(value, parameterDefinition, parameterNameInfo, realValueType)
                .ConfigureAwait(false);
        }


        /// <summary>
        /// Chooses the update strategy from three facts: whether the stored type is unknown (raw
        /// JSON), whether a path is given, and whether the parameter is external. The branches are
        /// checked in order and the first match returns.
        /// </summary>
        private async Task UpdateExistingParameterInternalAsync<T>(T value,
            ParameterDefinitionWithValue parameterDefinitionWithValue,
            (string parameterName, string parameterPath, bool containsPath) parameterNameInfo,
            Type realValueType)
        {
            var (parameterName, parameterPath, containsPath) = parameterNameInfo;
            var existsIsUnknown =
                parameterDefinitionWithValue.Type == typeof(UnknownParameterType);

            // Writes to an external parameter are only allowed while the provider still reports
            // having it. Otherwise an exception is thrown before anything changes.
            void ValidateInProvider(string s)
            {
                var hasExternal = _processInstanceOwner?.ExternalParametersProvider?.HasExternalParameter(s,
                              _processInstanceOwner.GetSchemeCodeForActionCall(), _processInstanceOwner) ==true;

                if (!hasExternal)
                {
                    throw new Exception(
                        $"It is not possible to set parameter {s} because it is not exists in the ExternalParametersProvider");
                }
            }

            // A path write into raw JSON edits the cached parsed tree, or a new empty tree when
            // the JSON is null or unparsable, and stores the re-serialized JSON back as the value.
            if (existsIsUnknown && containsPath && !parameterDefinitionWithValue.IsExternal)
            {
                var existsInstance =
                    parameterDefinitionWithValue.GetOrAddToDynamicParameterValueCache(() =>
                        DynamicParameter.ParseJson(
                                       parameterDefinitionWithValue.Value?.ToString()) ?? DynamicParameter.New());
                if (existsInstance is DynamicParameter existsDynamic)
                {
                    existsDynamic.SetProperty(parameterPath, value);
                    // The value is replaced without dropping the cache, which already holds the
                    // edited tree. The next path read therefore does not reparse.
                    parameterDefinitionWithValue.SetValueAndPreserveCache(existsDynamic.SerializeToJson());
                    parameterDefinitionWithValue.MarkAsDirty();
                    return;
                }

                throw new Exception(
                    $"It is not possible to set {parameterPath} to object {existsInstance}");
            }

            // A whole write to an implicit parameter keeps it implicit by storing the value
            // serialized with its real type. Null stays null.
            if (existsIsUnknown && !parameterDefinitionWithValue.IsExternal)
            {
                parameterDefinitionWithValue.Value =
                    value == null ? null : ParametersSerializer.Serialize(value, realValueType);
                return;
            }

            if (!containsPath && !parameterDefinitionWithValue.IsExternal)
            {
                parameterDefinitionWithValue.Value = value;
                return;
            }

            if (containsPath && !parameterDefinitionWithValue.IsExternal)
            {
                // For a typed parameter, the current value is converted, or a new instance of the
                // declared type when there is none. The property must already exist on that shape,
                // otherwise it throws.
                if (parameterDefinitionWithValue.Type != typeof(DynamicParameter))
                {
                    var serialized = DynamicParameter.ConvertFrom(parameterDefinitionWithValue.Value) ??
                                     DynamicParameter.ConvertFrom(CreateNewInstanceInternal(parameterDefinitionWithValue));
                    if (serialized is DynamicParameter fromSerialized)
                    {
                        if (fromSerialized.HasProperty(parameterPath, false))
                        {
                            fromSerialized.SetProperty(parameterPath, value);
                            // A clone carrying the edited DynamicParameter is added to the
                            // collection, keeping the declared type. Typed reads then go through
                            // Restore. The database flag is carried over so the save logic sees it
                            // as existing.
                            var copy = parameterDefinitionWithValue.Clone();
                            copy.Value = fromSerialized;
                            if (parameterDefinitionWithValue.ExistsInDatabase)
                            {
                                copy.MarkAsExistsInDatabase();
                            }

                            _collectionOwner.AddParameter(copy);
                            return;
                        }

                        throw new Exception(
                            $"It is not possible to set {parameterPath} to object of {parameterDefinitionWithValue.Type}");
                    }

                    throw new Exception(
                        $"Can't convert object of {parameterDefinitionWithValue.Type} to DynamicParameter");
                }

                // A parameter declared as DynamicParameter is edited in place, or started as an
                // empty tree when its value is null or of another type.
                DynamicParameter definitionValue = parameterDefinitionWithValue.Value as DynamicParameter ?? DynamicParameter.New();
                definitionValue.SetProperty(parameterPath, value);
                parameterDefinitionWithValue.Value = definitionValue;

                return;
            }

            if (containsPath && parameterDefinitionWithValue.IsExternal)
            {
                ValidateInProvider(parameterName);
                // A path write to an external parameter edits a DynamicParameter view of the local
                // copy, then sends the whole value to the provider.
                var externalExists = DynamicParameter.ConvertFrom(parameterDefinitionWithValue.Value);
                if (!(externalExists is DynamicParameter existsDynamic))
                {
                    throw new Exception(
                        $"It is not possible to set {parameterPath} to object {externalExists}");
                }

                existsDynamic.SetProperty(parameterPath, value);
                await SetAndRemoveExternalParameterAsync(parameterName, existsDynamic,
                        parameterDefinitionWithValue.OriginalExternalParameterType)
                    .ConfigureAwait(false);

                return;
            }

            // Whole writes to external parameters, including external ones of unknown type, go
            // straight to the provider.
            ValidateInProvider(parameterName);
            await SetAndRemoveExternalParameterAsync(parameterName, value,
                    parameterDefinitionWithValue.OriginalExternalParameterType)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Writes to the provider first, then drops the local copy from the collection, so the next
        /// read fetches the provider's current value again.
        /// </summary>
        private async Task SetAndRemoveExternalParameterAsync(string parameterName, object value,
            Type originalExternalParameterType)
        {
            await SetExternalParameterAsync(parameterName, value, originalExternalParameterType).ConfigureAwait(false);
            _collectionOwner.RemoveParameter(parameterName, true);
        }

        private async Task SetExternalParameterAsync(string parameterName, object value,
            Type originalExternalParameterType)
        {
            // A DynamicParameter is restored to the provider's original type before being sent.
            // Any other value is sent unchanged.
            var realValue = value is DynamicParameter dp ? dp.Restore(originalExternalParameterType) : value;
            // The provider decides per name whether the async or the sync setter is used.
            if (_processInstanceOwner.ExternalParametersProvider.IsSetExternalParameterAsync(parameterName,
                _processInstanceOwner.GetSchemeCodeForActionCall(), _processInstanceOwner))
            {
                await _processInstanceOwner.ExternalParametersProvider
                    .SetExternalParameterAsync(parameterName, realValue, _processInstanceOwner).ConfigureAwait(false);
            }
            else
            {
                _processInstanceOwner.ExternalParametersProvider.SetExternalParameter(parameterName, realValue,
                    _processInstanceOwner);
            }
        }

        /// <summary>
        /// Creates a parameter that the collection does not yet hold. The choice depends on whether
        /// the scheme declares the name and whether the external provider has it. When the provider
        /// has it, the write goes to the provider and nothing is added locally.
        /// </summary>
        private async Task AddNewParameterInternalAsync<T>(T value, ParameterPurpose purposeIfMissing,
            (string parameterName, string parameterPath, bool containsPath) parameterNameInfo,
            Type realValueType)
        {
            var (parameterName, parameterPath, containsPath) = parameterNameInfo;
            // Scheme parameter names are matched exactly, including case.
            var fromScheme = _hasProcessInstance
                ? _processInstanceOwner.ProcessScheme.Parameters.FirstOrDefault(p =>
                    p.Name.Equals(parameterName, StringComparison.Ordinal))
                : null;

            var hasInProvider = _processInstanceOwner?.ExternalParametersProvider?.HasExternalParameter(parameterName,
                                    _processInstanceOwner.GetSchemeCodeForActionCall(), _processInstanceOwner) == true;
            switch (fromScheme)
            {
                // Undeclared name with a path: a new DynamicParameter root is created. Example:
                // "Cart.Total" = 10 adds "Cart" holding a tree with Total set to 10.
                case null when containsPath && !hasInProvider:
                {
                    DynamicParameter toDynamic = DynamicParameter.New();
                    toDynamic.SetProperty(parameterPath, value);
                    _collectionOwner.AddParameter(ParameterDefinition.Create(new ParameterDefinition
                    {
                        Name = parameterName,
                        Type = typeof(DynamicParameter),
                        Purpose = purposeIfMissing
                    }, toDynamic));
                    break;
                }

                // Undeclared whole name: the parameter is typed by the value's real type and given
                // purposeIfMissing.
                case null when !containsPath && !hasInProvider:
                    _collectionOwner.AddParameter(ParameterDefinition.Create(new ParameterDefinition
                        {Name = parameterName, Type = realValueType, Purpose = purposeIfMissing}, value));
                    break;

                // Declared name with a path: for a typed declaration, an empty instance of the
                // declared type is built and converted. The property must exist on it. The stored
                // copy is retyped to DynamicParameter.
                case ParameterDefinition def when containsPath && !hasInProvider:
                {
                    if (def.Type != typeof(DynamicParameter))
                    {
                        var object_ = CreateNewInstanceInternal(def);

                        if (DynamicParameter.ConvertFrom(object_) is DynamicParameter converted)
                        {
                            if (converted.HasProperty(parameterPath, false))
                            {
                                converted.SetProperty(parameterPath, value);
                                var copy = def.Clone();
                                copy.Type = typeof(DynamicParameter);
                                // The purpose is only raised to Persistence. Any other
                                // purposeIfMissing keeps the purpose declared in the scheme.
                                if (purposeIfMissing == ParameterPurpose.Persistence)
                                {
                                    copy.Purpose = ParameterPurpose.Persistence;
                                }

                                _collectionOwner.AddParameter(ParameterDefinition.Create(copy, converted));

                                break;
                            }

                            throw new Exception(
                                $"It is not possible to set {parameterPath} to object of {def.Type}");
                        }

                        throw new Exception($"Can't convert object of {def.Type} to DynamicParameter");
                    }

                    DynamicParameter set = DynamicParameter.New();
                    set.SetProperty(parameterPath, value);
                    var copyDynamic = def.Clone();
                    if (purposeIfMissing == ParameterPurpose.Persistence)
                    {
                        copyDynamic.Purpose = ParameterPurpose.Persistence;
                    }

                    _collectionOwner.AddParameter(ParameterDefinition.Create(copyDynamic, (object) set));
                    break;
                }

                // Declared whole name: the scheme definition is cloned so that its declared type
                // is kept, and the value is stored under it.
                case ParameterDefinition def when !containsPath && !hasInProvider:
                {
                    var copyFromScheme = def.Clone();
                    if (purposeIfMissing == ParameterPurpose.Persistence)
                    {
                        copyFromScheme.Purpose = ParameterPurpose.Persistence;
                    }

                    _collectionOwner.AddParameter(ParameterDefinition.Create(copyFromScheme, value));
                    break;
                }

                // Reached whenever the provider has the name, whether or not the scheme declares
                // it.
                default:
                {
                    if (containsPath)
                    {
                        // A path write fetches the provider's current value, edits a
                        // DynamicParameter view of it, and writes it back restored to the fetched
                        // value's runtime type.
                        var existsInProvider = await GetExternalParameterAsync(parameterName).ConfigureAwait(false);
                        if (DynamicParameter.ConvertFrom(existsInProvider) is DynamicParameter providerDynamic)
                        {
                            providerDynamic.SetProperty(parameterPath, value);
                            await SetExternalParameterAsync(parameterName, providerDynamic,
                                    existsInProvider.GetType())
                                .ConfigureAwait(false);
                            break;
                        }

                        throw new Exception(
                            $"It is not possible to set {parameterPath} to object {existsInProvider?.ToString() ?? "null"}");
                    }

                    Type setValueType;
                    // A DynamicParameter written whole is restored to the type of the provider's
                    // current value, or kept as DynamicParameter when the provider holds null.
                    if (value is DynamicParameter)
                    {
                        var existsType =
                            await GetExternalParameterAsync(parameterName).ConfigureAwait(false);
                        setValueType = existsType?.GetType() ?? value.GetType();
                    }
                    else
                    {
                        setValueType = value?.GetType();
                    }

                    await SetExternalParameterAsync(parameterName, value, setValueType)
                        .ConfigureAwait(false);

                    break;
                }
            }
        }

        /// <summary>
        /// Builds an empty instance of the definition's type through its public parameterless
        /// constructor. Any activation failure is rethrown with that explanation and the original
        /// exception as inner exception.
        /// </summary>
        private static object CreateNewInstanceInternal(ParameterDefinition definition)
        {
            try
            {
                return Activator.CreateInstance(definition.Type);
            }
            catch (Exception e)
            {
                throw new Exception($"The type {definition.Type} doesn't have parameterless public constructor", e);
            }
        }

        /// <summary>
        /// Stores an already serialized JSON string as an implicit parameter of
        /// UnknownParameterType, so it is deserialized only when read. A new entry is added if none
        /// exists, otherwise the existing one is retyped and overwritten.
        /// </summary>
        public void SetImplicitSerializedParameter(string name, string value,
            ParameterPurpose purposeIfMissing = ParameterPurpose.Temporary)
        {
            // Only the path flag is used. A dotted name that matches a literal entry counts as a
            // whole name here.
            var (_, nameInfo) = GetParameterDefinitionAndInfo(name);
            var containsPath = nameInfo.containsPath;

            // IMPORTANT
            // The SetImplicitSerializedParameter implementation avoiding calling of the method serviceMethod.SetParameterAsync()
            // because parameters collection used in the deserialization of parameters in the class DynamicParameterConverter.
            // If you will call the method serviceMethod.SetParameterAsync() then we will have cyclic calls and StackOverflowException.
            // I.e. it will be call of the method serviceMethod.SetParameterAsync() in the method DynamicParameterConverter.Convert
            // before processing of the method serviceMethod.SetParameterAsync() is done.
            if (containsPath)
            {
                throw new Exception("It is not possible to set implicit partial parameter with this method.");
            }

            // Parameters declared in the scheme keep their explicit types and are refused here.
            var fromScheme = _hasProcessInstance
                ? _processInstanceOwner.ProcessScheme.Parameters.FirstOrDefault(p =>
                    p.Name.Equals(name, StringComparison.Ordinal))
                : null;

            if (fromScheme != null)
            {
                throw new Exception("It is not possible to set explicit parameter as implicit parameter.");
            }

            // Looks up the exact name without going through the provider.
            var parameter = _collectionOwner.GetParameter(name);
            if (parameter == null)
            {
                _collectionOwner.AddParameter(ParameterDefinition.Create(new ParameterDefinition
                {
                    Name = name,
                    Type = typeof(UnknownParameterType),
                    Purpose = purposeIfMissing
                }, value));

                return;
            }

            parameter.Type = typeof(UnknownParameterType);
            parameter.Value = value;
        }

        /// <summary>
        /// Seeds every persistent scheme parameter that has an initial value, deserializing that
        /// value to the declared type. Each write blocks on SetParameterAsync with Wait, in the
        /// scheme's order.
        /// </summary>
        public void InitPersistenceParametersFromScheme()
        {
            if (!_hasProcessInstance)
            {
                throw new Exception("The scheme is required for this method");
            }

            // Only parameters with a non-null initial value are selected. Persistent parameters
            // without one are left untouched.
            var persistenceParamsWithoutInitialValues = _processInstanceOwner.ProcessScheme.Parameters.Where(p =>
                p.Purpose == ParameterPurpose.Persistence && p.InitialValue != null);

            foreach (var parameterDefinition in persistenceParamsWithoutInitialValues)
            {
                try
                {
                    var deserialized = ParametersSerializer.Deserialize(parameterDefinition.InitialValue,
                        parameterDefinition.Type);
                    SetParameterAsync(parameterDefinition.Name, deserialized, ParameterPurpose.Persistence).Wait();
                }
                catch (Exception)
                {
                    if (parameterDefinition.Type == typeof(string))
                    {
                        SetParameterAsync(parameterDefinition.Name, parameterDefinition.InitialValue,
                            ParameterPurpose.Persistence).Wait();
                    }
                    else
                    {
                        throw new InvalidJsonParameterValueException(
                            "Initial value of {0} parameter must be a valid JSON or type of {0} parameter must be String",
                            parameterDefinition.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Splits at the first dot only. Example: "Order.Customer.Name" gives ("Order",
        /// "Customer.Name", true), while "Order" gives ("Order", null, false).
        /// </summary>
        private (string name, string path, bool fullPathPresented) SplitParameterName(string name)
        {
            var names = name.Split(new[] {'.'}, 2);
            var fullPathPresented = names.Length > 1;
            return (names[0], fullPathPresented ? names[1] : null, fullPathPresented);
        }

        /// <summary>
        /// Example: "Customer.Name" gives "Name", and a path without dots is returned whole.
        /// </summary>
        private string GetLastFromPath(string path)
        {
            return path.Split('.').Last();
        }

        /// <summary>
        /// First tries the root name, then, when a path was given, the literal dotted name.
        /// Example: with only an "a.b" entry, ("a", "a.b") gives (true, true), meaning the path
        /// must not be walked. Only entries with non-null values count.
        /// </summary>
        private (bool existsInCollection, bool usePath) IsParameterExistingInternal(string parameterName,
            string fullParameterName)
        {
            var exists = _collectionOwner.Any(p =>
                p?.Name?.Equals(parameterName, StringComparison.Ordinal) == true && p.Value != null);
            if (exists)
            {
                return (true, false);
            }

            if (parameterName.Equals(fullParameterName, StringComparison.Ordinal))
            {
                return (false, false);
            }

            //checking 2-nd time with full name including path in case of the collection contains full name as a separate item (in DEMOs for example).
            exists = _collectionOwner.Any(p =>
                p?.Name?.Equals(fullParameterName, StringComparison.Ordinal) == true && p.Value != null);

            return exists ? (true, true) : (false, false);
        }

        /// <param name="parameterName">Name without path</param>
        /// <param name="fullParameterName">Name with path</param>
        private (ParameterDefinitionWithValue parameter, bool partialNameConflict) GetParameterInternal(
            string parameterName, string fullParameterName)
        {
            // SingleOrDefault throws InvalidOperationException if the collection holds two entries
            // with this name. Unlike the existence check, a null value still counts as found.
            var parameter = _collectionOwner.SingleOrDefault(p =>
                p?.Name?.Equals(parameterName, StringComparison.Ordinal) == true);
            if (parameter != null)
            {
                return (parameter, false);
            }

            // Without a path there is no second name to try.
            if (parameterName.Equals(fullParameterName, StringComparison.Ordinal))
            {
                return (null, false);
            }

            //checking 2-nd time with full name including path in case of the collection contains full name as a separate item (in DEMOs for example).
            parameter = _collectionOwner.SingleOrDefault(p =>
                p?.Name?.Equals(fullParameterName, StringComparison.Ordinal) == true);
            if (parameter != null)
            {
                // The true flag tells callers that the whole dotted name is the parameter name, so
                // no path should be applied.
                return (parameter, true);
            }

            return (null, false);
        }
    }
}
