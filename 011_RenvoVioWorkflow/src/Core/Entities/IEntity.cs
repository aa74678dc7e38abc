/*
 * Declares an entity that is read and written as untyped values by string key.
 */
namespace RenvoVio.Workflow.Core.Entities
{
    public interface IEntity
    {
        object GetValue(string key);
        void SetValue(string key, object value);
    }
}
