/*
 * Data pair of a command's name and its localized display name.
 */
namespace RenvoVio.Workflow.Core.Persistence;

public class CommandName
{
    public string Name { get; set; }

    public string LocalizedName { get; set; }
}
