// ReSharper disable CheckNamespace
namespace RenvoVio.WorkflowServer.OpenIddict
// ReSharper restore CheckNamespace
{
    public class SecuritySettings
    {
        public bool AuthEnabled { get; set; }

        /// <summary>
        /// MemberwiseClone copies shallowly, so a reference-type member would be shared between
        /// copies.
        /// </summary>
        public SecuritySettings Clone()
        {
            return (SecuritySettings)MemberwiseClone();
        }
    }
}
