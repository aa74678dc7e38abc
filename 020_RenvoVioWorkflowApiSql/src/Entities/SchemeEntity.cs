/*
 * Maps a WorkflowScheme row to and from SchemeModel. Each constructor makes a new Guid and writes
 * it into a copy of the request scheme before serialising it, and ToModel writes the row Id back
 * into the parsed scheme, so the scheme's own Id and the row key agree both ways. Inlined schemes
 * and tags are kept as strings and read back as string lists.
 */
using System;
using RenvoVio.DataEngine.Attributes;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Sql.Entities;


[TableName("WorkflowScheme")]
internal class SchemeEntity
{
    public SchemeEntity()
    {
    }

    public SchemeEntity(
        string code,
        SchemeCreateRequest request,
        string? tenantId)
    {
        Id = Guid.NewGuid();
        // The with expression works on a copy of the record, so request.Scheme keeps whatever Id
        // it came with.
        var scheme = request.Scheme with { Id = Id };
        Code = code;
        Scheme = Converter.ToSchemaString(scheme);
        CanBeInlined = request.CanBeInlined;
        InlinedSchemes = Converter.ToJsonString(request.InlinedSchemes);
        Tags = Converter.ToTagString(request.Tags);
        TenantId = tenantId;
    }

    public SchemeEntity(
        SchemeCreateRequestWithCode request,
        string? tenantId)
    {
        Id = Guid.NewGuid();
        var scheme = request.Scheme with { Id = Id };
        Code = request.Code;
        Scheme = Converter.ToSchemaString(scheme);
        CanBeInlined = request.CanBeInlined;
        InlinedSchemes = Converter.ToJsonString(request.InlinedSchemes);
        Tags = Converter.ToTagString(request.Tags);
        TenantId = tenantId;
    }

    [PrimaryKey]
    public Guid Id { get; set; }

    [DataRequired]
    [DataLength(256)]
    public string Code { get; set; } = null!;

    [DataRequired]
    public string Scheme { get; set; } = null!;

    /// <summary>
    /// Copied straight from the request.
    /// </summary>
    public bool CanBeInlined { get; set; }

    /// <summary>
    /// Nullable; ToModel hands a null value to Converter.FromJsonStringList unchanged.
    /// </summary>
    public string? InlinedSchemes { get; set; }

    public string? Tags { get; set; }

    [DataLength(128)]
    public string? TenantId { get; set; }

    public SchemeModel ToModel()
    {
        // Overriding Id here means stored scheme text carrying any other Id still comes back with
        // the row key.
        var scheme = Converter.FromSchemaString(Scheme) with { Id = Id };
        return new(
            Code,
            scheme,
            CanBeInlined,
            Converter.FromJsonStringList(InlinedSchemes),
            Converter.FromJsonStringList(Tags),
            TenantId);
    }
}
