using System.ComponentModel;

namespace RenvoVio.Workflow.Plugins.BasicsPlugin
{
    /// <summary>
    /// Body format of a POST request; the description is the media type sent with the body.
    /// </summary>
    public enum ContentTypeHeaderHTTP
    {
        NotCorrect = 0,

        [Description("application/json")]
        Json,

        [Description("application/x-www-form-urlencoded")]
        Urlencoded
    }
}
