using System.Linq.Expressions;
using RenvoVio.DataEngine.Queries;

namespace RenvoVio.DataEngine;

/// <summary>
/// The rows of one entity's table, read and written in the current provider context.
/// </summary>
public interface ICollection<TEntity> where TEntity : class
{
    SelectConstructor<TEntity> Select();

    UpdateConstructor<TEntity> Update();

    DeleteConstructor<TEntity> Delete();

    Task<int> InsertAsync(TEntity entity);

    /// <summary>
    /// Inserts all or none: the rows go in one transaction (the context's own, if one is open).
    /// </summary>
    Task<int> InsertAsync(TEntity[] entities);

    Task<TEntity?> FirstAsync(Expression<Predicate<TEntity>> predicate);

    Task<int> DeleteAsync(Expression<Predicate<TEntity>> predicate);
}
