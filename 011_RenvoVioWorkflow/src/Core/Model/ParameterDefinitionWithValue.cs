/*
 * Pairs a parameter definition with a runtime value and tracks whether that value needs saving.
 * Name, Purpose and Type are not stored here; they forward to the wrapped ParameterDefinition,
 * which must therefore be assigned before any of them is used. Assigning Value does three things:
 * for non-implicit parameters it records the value's runtime type, it raises the dirty flag, and
 * it drops the cached dynamic value. The Mark methods reset the dirty and exists-in-database
 * flags. Implicit parameters, typed UnknownParameterType, are serialised and read back through
 * Value.ToString().
 */
using System;
using RenvoVio.Workflow.Core.Async;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using RenvoVio.Workflow.Core.Designer;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Model
{
    public sealed class ParameterDefinitionWithValue : ParameterDefinition
    {
        private object _value;
        private bool _isDirty;
        private bool _existsInDatabase;
        
        public override string Name
        {
            get
            {
                return this.ParameterDefinition.Name;
            }
            set
            {
                this.ParameterDefinition.Name = value;
            }
        }
        
        [JsonConverter(typeof(StringEnumConverter))]
		[System.Text.Json.Serialization.JsonConverter(typeof(SystemStringEnumConverter<ParameterPurpose>))]
		public override ParameterPurpose Purpose
        {
            get
            {
                return this.ParameterDefinition.Purpose;
            }
            set
            {
                this.ParameterDefinition.Purpose = value;
            }
        }
        
		[JsonConverter(typeof(NewtonsoftStringTypeConverter))]
		[System.Text.Json.Serialization.JsonConverter(typeof(SystemTextStringTypeConverter))]
		public override Type Type
        {
            get
            {
                return this.ParameterDefinition.Type;
            }
            set
            {
                this.ParameterDefinition.Type = value;
            }
        }
        /// <summary>
        /// The getter is private, so other code can assign the wrapped definition but reads its
        /// fields only through the forwarding properties.
        /// </summary>
        internal ParameterDefinition ParameterDefinition { private get; set; }

        [JsonIgnore] [System.Text.Json.Serialization.JsonIgnore]
        internal override bool MergeIntoParentProcessIsProhibited
        {
            get
            {
                return this.ParameterDefinition.MergeIntoParentProcessIsProhibited;
            }

            set
            {
                // Always throws; this flag can change only on the wrapped definition itself.
                throw new Exception("It is not possible to set this property for ParameterDefinition with value");
            }
        }

        public object Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Clearing the cache makes the next GetOrAddToDynamicParameterValueCache call
                // rebuild its result from the new value.
                DynamicParameterValueCache = null;

                // For non-implicit parameters the declared Type follows the value: assigning "x"
                // to an int parameter makes its Type string. A null value leaves Type as it was,
                // and implicit parameters keep UnknownParameterType.
                if (!IsImplicit && value != null)
                {
                    Type = value.GetType();
                }

                _value = value;
                _isDirty = true;
            }
        }

        internal bool IsDirty
        {
            get
            {
                return _isDirty;
            }
        }

        internal bool ExistsInDatabase
        {
            get
            {
                return _existsInDatabase;
            }
        }

        internal void MarkAsDirty()
        {
            _isDirty = true;
        }

        internal void MarkAsClean()
        {
            _isDirty = false;
        }

        internal void MarkAsExistsInDatabase()
        {
            _existsInDatabase = true;
        }

        internal void MarkAsNotExistsInDatabase()
        {
            _existsInDatabase = false;
        }

        private object DynamicParameterValueCache { get; set; } = null;

        /// <summary>
        /// Same type handling as the Value setter, but the cached dynamic value and the dirty flag
        /// are left untouched.
        /// </summary>
        internal void SetValueAndPreserveCache(object value)
        {
            _value = value;

            if (!IsImplicit && value != null)
            {
                Type = value.GetType();
            }
        }

        /// <summary>
        /// The factory runs only while the cache is null; if it returns null, it runs again on the
        /// next call.
        /// </summary>
        internal object GetOrAddToDynamicParameterValueCache(Func<object> factory)
        {
            if (DynamicParameterValueCache == null)
            {
                DynamicParameterValueCache = factory.Invoke();
            }

            return DynamicParameterValueCache;
        }

        /// <summary>
        /// The new modifier hides the base Clone. The wrapped definition is cloned separately, and
        /// the copy starts dirty, not in the database, with an empty cache.
        /// </summary>
        public new ParameterDefinitionWithValue Clone()
        {
            var value = base.Clone() as ParameterDefinitionWithValue;
			if (value != null) {
				value.ParameterDefinition = this.ParameterDefinition?.Clone();
				value.DynamicParameterValueCache = null;
				value._isDirty = true;
				value._existsInDatabase = false;
				return value;
			}
            return null;
        }

        public bool IsImplicit
        {
            get
            {
                return this.Type == typeof(UnknownParameterType);
            }
        }

        public bool IsExternal
        {
            get
            {
                return this.OriginalExternalParameterType != null;
            }
        }

        public Type OriginalExternalParameterType { get; internal set; }

        /// <summary>
        /// Implicit values are returned as their ToString text and so need a non-null Value. Others
        /// go through ParametersSerializer with the declared Type.
        /// </summary>
        public string SerializeValueToJson()
        {
            if (IsImplicit)
            {
                return Value.ToString();
            }
                
            return ParametersSerializer.Serialize(Value, Type);
        }
        
        /// <summary>
        /// A null Value short-circuits. Implicit values are parsed from their text into a
        /// DynamicParameter on every call, without using the cache.
        /// </summary>
        public object GetDynamicValue()
        {
            if (Value == null)
            {
                return null;
            }

            if (IsImplicit)
            {
                return DynamicParameter.ParseJson(Value.ToString());
            }
            
            return Value;
        }
    }
}
