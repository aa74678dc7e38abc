namespace RenvoVio.Workflow.Core.Persistence;

/// <summary>
/// Represents paging for a database search request
/// </summary>
public class Paging
{
    public static Paging Create(int pageIndex, int pageSize)
    {
        return new Paging(pageIndex, pageSize);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Paging"/> class.
    /// </summary>
    /// <param name="pageIndex">Index of the page.</param>
    /// <param name="pageSize">Size of the page.</param>
    public Paging(int pageIndex, int pageSize)
    {
        PageIndex = pageIndex;
        PageSize = pageSize;
    }

    /// <summary>
    /// Index of the page.
    /// </summary>
    public int PageIndex { get; set; }

    /// <summary>
    /// Size of the page.
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// Gets the number of skip.
    /// </summary>
    public int SkipCount()
    {
        // PageIndex is one-based; zero or negative values mean the first page. For example,
        // PageIndex 3 with PageSize 20 skips 40 rows.
        var pageIndex = PageIndex - 1;
        if (pageIndex < 0)
        {
            pageIndex = 0;
        }
        return pageIndex*PageSize;
    }
}
