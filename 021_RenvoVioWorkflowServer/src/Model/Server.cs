/*
 * Holds a server URL and access token, each defaulting to an empty string.
 */
namespace RenvoVio.WorkflowServer.Model
{
    public class Server
    {
        public string Url { get; set; }
        public string Token { get; set; }
        public Server(string url = "", string token = "")
        {
            Url = url;
            Token = token;
        }
    }
}
