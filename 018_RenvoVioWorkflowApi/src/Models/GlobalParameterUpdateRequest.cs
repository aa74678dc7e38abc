using System.ComponentModel.DataAnnotations;

namespace RenvoVio.Workflow.Api.Models
{
    /// <summary>
    /// Represents global parameter to update
    /// </summary>
    /// <param name="Type"></param>
    /// <param name="Name"></param>
    /// <param name="Value"></param>
    /// <remarks>DataAnnotation validations required for Swagger documentation</remarks>
    internal record GlobalParameterUpdateRequest([Required] string Type, [Required] string Name, [Required] object Value);
}
