/*
 * An EF Core context with no entity sets of its own; it only passes its options to DbContext.
 */
using Microsoft.EntityFrameworkCore;

namespace RenvoVio.WorkflowServer.OpenIddict
{
    public class OpenIddictDbContext: DbContext
    {
        public OpenIddictDbContext(DbContextOptions<OpenIddictDbContext> options): base(options)
        {
        }
    }
}
