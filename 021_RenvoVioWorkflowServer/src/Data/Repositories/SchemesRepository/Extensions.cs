/*
 * Copies scheme settings between the model Schemes.WorkflowScheme and two storage shapes. Each
 * Update overwrites five settings on an existing instance in place and returns that instance for
 * chaining. Neither copies Code, and only the entity overload stores tags, as a JSON string that
 * ToModel reads back.
 */
using Newtonsoft.Json;
using RenvoVio.WorkflowServer.Model.Entity;
using RenvoVio.WorkflowServer.Model.MongoDB;
using System.Collections.Generic;

namespace RenvoVio.WorkflowServer.Data.Repositories.SchemesRepository
{
    internal static class Extensions
    {
        public static WorkflowSchemeEx Update(this WorkflowSchemeEx entity, Schemes.WorkflowScheme scheme)
        {
            entity.DontPreExecute = scheme.DontPreExecute;
            entity.AutoStart = scheme.AutoStart;
            entity.DontFillIndox = scheme.DontFillIndox;
            entity.DefaultForm = scheme.DefaultForm;
            entity.DeleteFinalized = scheme.DeleteFinalized;
            return entity;
        }

        public static WorkflowSchemeExEntity Update(this WorkflowSchemeExEntity entity, Schemes.WorkflowScheme scheme)
        {
            entity.DontPreExecute = scheme.DontPreExecute;
            entity.AutoStart = scheme.AutoStart;
            entity.DontFillIndox = scheme.DontFillIndox;
            entity.DefaultForm = scheme.DefaultForm;
            entity.DeleteFinalized = scheme.DeleteFinalized;
            // A null tag list is written as an empty JSON array, never as JSON null.
            entity.Tags = JsonConvert.SerializeObject(scheme.Tags ?? new List<string>());
            return entity;
        }

        public static Schemes.WorkflowScheme ToModel(this WorkflowSchemeExEntity entity)
        {
            return new Schemes.WorkflowScheme
            {
                Code = entity.Code,
                Tags = JsonConvert.DeserializeObject<List<string>>(entity.Tags ?? "[]") ?? new List<string>(),
                AutoStart = entity.AutoStart,
                DefaultForm = entity.DefaultForm,
                DeleteFinalized = entity.DeleteFinalized,
                DontFillIndox = entity.DontFillIndox,
                DontPreExecute = entity.DontPreExecute
            };
        }
    }
}
