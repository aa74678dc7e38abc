using System;
using System.Collections.Generic;
using RenvoVio.Workflow.Api.Models;

namespace RenvoVio.Workflow.Api.Mongo.Entities;

/// <summary>
/// A WorkflowScheme document: the scheme in the engine's stored form, with its tags and inlined
/// scheme codes as arrays, as the engine's MongoDB provider keeps them.
/// </summary>
internal class SchemeEntity
{
    public SchemeEntity() { }

    public SchemeEntity(string code, SchemeCreateRequest request, string? tenantId)
    {
        Id = Guid.NewGuid();
        // The scheme carries the document's id, so the stored scheme names its own key.
        Code = code;
        Scheme = (request.Scheme with { Id = Id }).ToSchemaString();
        CanBeInlined = request.CanBeInlined;
        InlinedSchemes = request.InlinedSchemes ?? new();
        Tags = (request.Tags ?? new()).SimplifyTags();
        TenantId = tenantId;
    }

    public SchemeEntity(SchemeCreateRequestWithCode request, string? tenantId)
    {
        Id = Guid.NewGuid();
        Code = request.Code;
        Scheme = (request.Scheme with { Id = Id }).ToSchemaString();
        CanBeInlined = request.CanBeInlined;
        InlinedSchemes = request.InlinedSchemes ?? new();
        Tags = (request.Tags ?? new()).SimplifyTags();
        TenantId = tenantId;
    }

    public Guid Id { get; set; }
    public string Code { get; set; }
    public string Scheme { get; set; }
    public bool CanBeInlined { get; set; }
    public List<string> InlinedSchemes { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public string? TenantId { get; set; }

    /// <summary>
    /// The model's scheme id is the document's, whatever the stored scheme holds.
    /// </summary>
    public SchemeModel ToModel()
        => new(Code, Scheme.FromSchemaString() with { Id = Id }, CanBeInlined, InlinedSchemes ?? new(), Tags ?? new(), TenantId);
}
