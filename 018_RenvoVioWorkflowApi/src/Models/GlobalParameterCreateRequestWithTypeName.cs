using System.ComponentModel.DataAnnotations;

namespace RenvoVio.Workflow.Api.Models
{
    /// <summary>
    /// Represents global paramater to create with specified type name
    /// </summary>
    /// <param name="Type"></param>
    /// <param name="Name"></param>
    /// <param name="Value"></param>
    /// <remarks>DataAnnotation validations required for Swagger documentation</remarks>
    internal record GlobalParameterCreateRequestWithTypeName([Required] string Type, [Required] string Name, [Required] object Value);
}
