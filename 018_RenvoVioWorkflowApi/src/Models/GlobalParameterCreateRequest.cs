using System.ComponentModel.DataAnnotations;

namespace RenvoVio.Workflow.Api.Models
{
    /// <summary>
    /// Represents global parameter to add with specified in the parameter key
    /// </summary>
    /// <param name="Value"></param>
    /// <remarks>DataAnnotation validations required for Swagger documentation</remarks>
    internal record GlobalParameterCreateRequest([Required] object Value);
}
