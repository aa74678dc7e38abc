/*
 * Generic response envelope that carries an error, a message, a success flag and a typed data
 * payload.
 */
namespace RenvoVio.WorkflowServer
{
    public class CallbackServerResponse<T>
    {
        public string Error { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
        public T Data { get; set; }

        #region JsonToSave

        public CallbackServerResponse() { }

        #endregion
    }
}
