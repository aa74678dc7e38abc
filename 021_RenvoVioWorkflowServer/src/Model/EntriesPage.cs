/*
 * One page of entries of any type, with the total count and page count.
 */
namespace RenvoVio.WorkflowServer.Model;
public class EntriesPage<T>
{
    public int Count { get; set; }
    
    public int PagesCount { get; set; }
    
    public List<T> Entries { get; set; } = new();
}
