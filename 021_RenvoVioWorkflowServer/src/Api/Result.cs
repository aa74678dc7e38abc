/*
 * Wraps an API outcome: a success flag, a Message and an optional value. The static factories live
 * on the non-generic base class, and the generic subclass serializes itself as camelCase JSON. A
 * failure's JSON carries success, message and details only, while a success also adds a result
 * field.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RenvoVio.WorkflowServer.Api
{
    /// <summary>
    /// The non-generic base lets a handler return a Result of any T. Its protected constructor
    /// means only subclasses can create instances.
    /// </summary>
    internal abstract class Result
    {
        /// <summary>
        /// Empty is a success with a null value, so IsEmpty is true and ToString writes result as
        /// null.
        /// </summary>
        public static Result<object> Empty(string title = "")
        {
            return new Result<object>(true, new Message(title));
        }

        public static Result<T> Success<T>(T value, string title = "")
        {
            return Success(value, new Message(title));
        }

        public static Result<T> Success<T>(T value, Message message)
        {
            return new Result<T>(true, message, value);
        }

        public static Result<object> Fail(string title)
        {
            return Fail<object>(new Message(title));
        }

        public static Result<T> Fail<T>(Message message)
        {
            return new Result<T>(false, message);
        }

        protected Result()
        {
        }
    }

    internal class Result<T> : Result
    {
        private readonly T _value;
        private readonly Message _message;
        private readonly Func<T, object> _onSuccess;

        internal Result(bool success, Message message, T value = default)
        {
            Success = success;
            _message = message;
            _value = value;
            // _onSuccess is the identity function, so on success Get returns Item unchanged.
            _onSuccess = x => x;
        }

        /// <summary>
        /// When T is a non-nullable value type, _value is never null, so IsEmpty is false even for
        /// default(int).
        /// </summary>
        public bool IsEmpty => _value == null;

        public bool Success { get; private set; }

        public bool Failed => !Success;

        public string Message => _message.Title;

        public string Details => _message.GetDetailsString();

        public T Item
        {
            get
            {
                // On a failure the title is appended to the exception text, for example "Value not
                // initialized. ConfigAPI: Changes are locked!".
                if (_value is null)
                {
                    throw new NullReferenceException(
                        "Value not initialized." + (Failed ? ' ' + Message : string.Empty));
                }

                return _value;
            }
        }

        public override string ToString()
        {
            var cammelCaseSettings = new JsonSerializerSettings
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
            };

            if (!Success)
            {
                return JsonConvert.SerializeObject(
                    new
                    {
                        success = Success,
                        message = Message,
                        details = Details
                    }, cammelCaseSettings);
            }

            // The IsEmpty check comes before Get, so Item's exception cannot occur when there is
            // no value.
            return JsonConvert.SerializeObject(
                new
                {
                    success = Success,
                    message = Message,
                    details = Details,
                    result = IsEmpty ? null : Get()
                }, cammelCaseSettings);
        }

        public object Get()
        {
            return Failed ? Message : _onSuccess(Item);
        }
    }
}
