/*
 * Handles a config-API "scheme" request that lists, updates or deletes workflow schemes.
 * ExecuteAsync reads the "suboperation" form field and converts it to the private enum. It refuses
 * Update and Delete when the server settings block metadata changes. Otherwise it deserializes the
 * form into the request type for that suboperation and passes it to the schemes repository of the
 * Scheme's own DataContext. Listing is still allowed while changes are locked.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using RenvoVio.WorkflowServer.Data;
using RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository;

namespace RenvoVio.WorkflowServer.Api.Config;

internal class Scheme
{
    /// <summary>
    /// Any value that reaches the switch other than List, Update or Delete returns a failure that
    /// quotes the raw suboperation text.
    /// </summary>
    private enum Suboperation
    {
        Unknown,
        List,
        Update,
        Delete,
    }

    private readonly DataContext _data;
    private readonly WorkflowServerRuntime _runtime;

    private Scheme(WorkflowServerRuntime runtime)
    {
        _runtime = runtime;
        // Each Scheme builds its own DataContext from the runtime's workflow runtime.
        _data = new DataContext(runtime.WorkflowRuntime);
    }

    public static Scheme Create(WorkflowServerRuntime runtime)
    {
        return new Scheme(runtime);
    }

    public async Task<Result> ExecuteAsync(NameValueCollection form)
    {
        var suboperation = form["suboperation"];
        if (string.IsNullOrWhiteSpace(suboperation))
        {
            return Result.Fail("The request hasn't the required parameter 'suboperation'!");
        }

        var suboperationType = suboperation.AsEnum<Suboperation>();

        // The lock check runs before the form is deserialized, so a locked server rejects Update
        // or Delete without reading the payload.
        if (_runtime.ServerSettings.BlockMetadataChanges
            && suboperationType is Suboperation.Update or Suboperation.Delete)
        {
            return Result.Fail("ConfigAPI: Changes are locked!");
        }

        return suboperationType switch
        {
            Suboperation.List =>
                await _data.Schemes.ListAsync(form.FromJson<Schemes.ListRequest>()),
            Suboperation.Update =>
                await _data.Schemes.UpdateAsync(form.FromJson<Schemes.WorkflowScheme>()),
            Suboperation.Delete =>
                await _data.Schemes.DeleteAsync(form.FromJson<Schemes.CodeRequest>()),
            _ => Result.Fail("Unknown suboperation - " + suboperation),
        };
    }
}
