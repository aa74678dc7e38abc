namespace RenvoVio.WorkflowServer.Model.Users
{
    /// <summary>
    /// One page of the user list. PageIndex starts at 1.
    /// </summary>
    public class UserRequest
    {
        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public UserFilter Filter { get; set; } = new UserFilter();

        /// <summary>
        /// Null keeps the store's default order.
        /// </summary>
        public ColumnSort Sort { get; set; }
    }
}
