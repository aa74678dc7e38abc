/*
 * Email, phone and password values grouped as one settable profile update.
 */
namespace RenvoVio.WorkflowServer.Forms.Model
{
    public class ProfileUpdate
    {
        public string Email { get; set; }

        public string Phone { get; set; }

        public string Password { get; set; }
    }
}
