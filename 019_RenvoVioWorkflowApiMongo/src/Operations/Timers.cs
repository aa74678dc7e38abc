/*
 * Stores and queries workflow timers in a MongoDB collection, scoped by process instance and
 * tenant id, and returns typed HTTP results for the API. Each operation builds a filter from the
 * process id, timer name and tenant id with the private helpers, then runs a search, count,
 * insert, update or delete on the timer collection. Both create operations first look up the
 * process instance in a second collection and reject the request when no instance exists for that
 * tenant.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using MongoDB.Bson;
using MongoDB.Driver;
using RenvoVio.Workflow.Api.Models;
using RenvoVio.Workflow.Api.Mongo.Entities;
using RenvoVio.Workflow.Api.Operations.Interfaces;

namespace RenvoVio.Workflow.Api.Mongo.Operations;

internal class Timers(MongoConfiguration configuration) : ITimers
{
    /// <summary>
    /// Timers and process instances live in separate collections, and the process collection is
    /// read only to check that a process exists.
    /// </summary>
    private readonly string _timerCollectionName = "WorkflowProcessTimer";
    private readonly string _processCollectionName = "WorkflowProcessInstance";
    
    public MongoConfiguration Configuration { get; } = configuration;
    
    /// <summary>
    /// Expression-bodied, so GetCollection is called again on every access rather than cached in a
    /// field.
    /// </summary>
    public IMongoCollection<TimerEntity> Collection => Configuration.GetCollection<TimerEntity>(_timerCollectionName);
    public IMongoCollection<ProcessEntity> Processes => Configuration.GetCollection<ProcessEntity>(_processCollectionName);

    public async Task<Results<Ok<GetCollectionResponse<TimerModel>>, BadRequest<Error>>> SearchAsync(Query<TimerField> query, string? tenantId)
    {
        // A null tenantId becomes an equality-to-null filter, which in MongoDB matches timers
        // whose TenantId is null or missing, so a null tenant does not widen the search to all
        // tenants.
        var tenantFilter = CreateTenantFilter(tenantId);
        var timers = await Collection.GetByQueryAsync(query, SearchFields.Timer, ValueConverters.Timer, tenantFilter);
        var models = timers.Select(entity => entity.ToModel()).ToArray();
        
        // When Skip and Take are both zero the fetched array's length is taken as the total;
        // otherwise a separate count query supplies the total, e.g. Take 10 with 25 matches
        // returns 10 models and a count of 25.
        long count = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(query, SearchFields.Timer, ValueConverters.Timer, tenantFilter)
            : models.Length;
        
        return TypedResults.Ok(new GetCollectionResponse<TimerModel>(models, count));
    }

    public async Task<Results<Ok<GetCollectionResponse<TimerModel>>, BadRequest<Error>>> GetCollectionAsync(Guid processId, string? search, 
        Filter<TimerField>[] filters, Sort<TimerField>[]? sorts = null, long skip = 0, long take = 0, string? tenantId = null)
    {
        var query = new Query<TimerField>(search, filters, sorts, skip, take);
        // The caller's filters are applied together with this process-and-tenant filter, so
        // results never include another process's timers.
        var processFilter = CreateTimerFilter(processId, tenantId);
        var timers = await Collection.GetByQueryAsync(query, SearchFields.Timer, ValueConverters.Timer, processFilter);
        var models = timers.Select(entity => entity.ToModel()).ToArray();
        
        long count = query.Skip != 0 || query.Take != 0
            ? await Collection.CountByQueryAsync(query, SearchFields.Timer, ValueConverters.Timer, processFilter)
            : models.Length;
        
        return TypedResults.Ok(new GetCollectionResponse<TimerModel>(models, count));
    }

    public async Task<Results<Ok<CreateCollectionResponse>, BadRequest<Error>>> CreateCollectionAsync(Guid processId, TimerCreateRequestWithName[] requests, string? tenantId)
    {
        if (!await ProcessExistsAsync(processId, tenantId))
        {
            // The result type has no NotFound case, so a missing process is reported as BadRequest
            // carrying a not-found error.
            return TypedResults.BadRequest(Error.NotFound($"Process instance with process id {processId} not found"));
        }

        var entities = requests.Select(request => new TimerEntity(processId, request, tenantId)).ToArray();
        await Collection.InsertManyAsync(entities);

        // The count is the number of entities sent to the insert, which equals the number of
        // requests.
        return TypedResults.Ok(new CreateCollectionResponse(entities.Length));
    }
    
    public async Task<Results<Ok<DeleteCollectionResponse>, BadRequest<Error>>> DeleteCollectionAsync(Guid processId, Filter<TimerField>[] filters, string? tenantId)
    {
        // The caller's filters are combined with the process and tenant filter, so only this
        // process's timers in this tenant can be deleted.
        long deletedCount = await Collection.DeleteByFiltersAsync(filters, 
            ValueConverters.Timer,
            CreateTimerFilter(processId, tenantId));
        
        return TypedResults.Ok(new DeleteCollectionResponse(deletedCount));
    }

    public async Task<Results<Ok<TimerModel>, NotFound<Error>, BadRequest<Error>>> GetAsync(Guid processId, string name, string? tenantId)
    {
        // Only the first match is returned; nothing here keeps timer names unique within a
        // process.
        var timer = await Collection.Find(t => t.ProcessId == processId && t.Name == name && t.TenantId == tenantId).FirstOrDefaultAsync();

        if (timer == null)
        {
            return TypedResults.NotFound(Error.NotFound($"Timer with process id {processId} and name {name} not found"));
        }
        
        return TypedResults.Ok(timer.ToModel());
    }

    public async Task<Results<Ok<CreateResponse>, BadRequest<Error>>> CreateAsync(Guid processId, string name, TimerCreateRequest request, string? tenantId)
    {
        if (!await ProcessExistsAsync(processId, tenantId))
        {
            return TypedResults.BadRequest(Error.NotFound($"Process instance with process id {processId} not found"));
        }
        
        var timer = new TimerEntity(processId, name, request, tenantId);
        await Collection.InsertOneAsync(timer);

        return TypedResults.Ok(new CreateResponse());
    }

    public async Task<Results<Ok<UpdateResponse>, BadRequest<Error>>> UpdateAsync(Guid processId, string name, TimerUpdateRequest request, string? tenantId)
    {
        var builder = Builders<TimerEntity>.Update;
        var definitions = new List<UpdateDefinition<TimerEntity>>();
        
        // Only supplied fields are set: a null, empty or whitespace name is left unchanged, so a
        // request with just Ignore set to true updates only Ignore.
        if (!string.IsNullOrWhiteSpace(request.Name))
        {
            definitions.Add(builder.Set(t => t.Name, request.Name));
        }
        
        if (request.NextExecutionDateTime.HasValue)
        {
            definitions.Add(builder.Set(t => t.NextExecutionDateTime, request.NextExecutionDateTime.Value));
        }
            
        if (request.Ignore.HasValue)
        {
            definitions.Add(builder.Set(t => t.Ignore, request.Ignore.Value));
        }
        
        var update = builder.Combine(definitions);
        // Every timer with this name under the process and tenant is updated, and ModifiedCount
        // excludes matched timers whose values were already equal.
        var result = await Collection.UpdateManyAsync(CreateTimerNameFilter(processId, name, tenantId), update);

        return TypedResults.Ok(new UpdateResponse(result.ModifiedCount));
    }

    public async Task<Results<Ok<DeleteResponse>, BadRequest<Error>>> DeleteAsync(Guid processId, string name, string? tenantId)
    {
        // Removes every timer sharing this name under the process and tenant, and reports how many
        // were deleted.
        var result = await Collection.DeleteManyAsync(CreateTimerNameFilter(processId, name, tenantId));
        
        return TypedResults.Ok(new DeleteResponse(result.DeletedCount));
    }
    
    private async Task<bool> ProcessExistsAsync(Guid processId, string? tenantId)
    {
        // Existence is checked by fetching the first matching process document and testing it for
        // null.
        var entity = await Processes.Find(CreateProcessFilter(processId, tenantId)).FirstOrDefaultAsync();
        return entity != null;
    }
    
    private static FilterDefinition<TimerEntity> CreateTenantFilter(string? tenantId)
    {
        return Builders<TimerEntity>.Filter.Eq(t => t.TenantId, tenantId);
    }
    
    private static FilterDefinition<TimerEntity> CreateTimerFilter(Guid processId, string? tenantId)
    {
        return Builders<TimerEntity>.Filter.And(
            Builders<TimerEntity>.Filter.Eq(t => t.ProcessId, processId),
            CreateTenantFilter(tenantId));
    }
    
    /// <summary>
    /// Shared by update and delete so both select timers by process, name and tenant in the same
    /// way.
    /// </summary>
    private static FilterDefinition<TimerEntity> CreateTimerNameFilter(Guid processId, string name, string? tenantId)
    {
        return Builders<TimerEntity>.Filter.And(
            Builders<TimerEntity>.Filter.Eq(t => t.ProcessId, processId), 
            Builders<TimerEntity>.Filter.Eq(t => t.Name, name), 
            CreateTenantFilter(tenantId));
    }
    
    /// <summary>
    /// Matches on both Id and TenantId, so a process stored under a different tenant counts as
    /// absent.
    /// </summary>
    private static FilterDefinition<ProcessEntity> CreateProcessFilter(Guid processId, string? tenantId)
    {
        return Builders<ProcessEntity>.Filter.And(
            Builders<ProcessEntity>.Filter.Eq(p => p.Id, processId),
            Builders<ProcessEntity>.Filter.Eq(p => p.TenantId, tenantId));
    }
}
