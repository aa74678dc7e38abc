/*
 * Holds the frontend's primary color, background color and logo as a single global parameter under
 * "Frontend"/"FrontendCustomization". CreateAsync loads the stored object, or an empty one when
 * none is stored. SetAsync changes one field and saves the whole object back, so each call
 * persists all three values. Json.NET fills the private setters through JsonProperty and the
 * private JsonConstructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Persistence;
using System.Threading.Tasks;

namespace RenvoVio.WorkflowServer.Model
{
    public class FrontendCustomization
    {
        [JsonProperty]
        public string? PrimaryColor { get; private set; }

        [JsonProperty]
        public string? BackgroundColor { get; private set; }

        [JsonProperty]
        public string? Logo { get; private set; }

        /// <summary>
        /// Null, empty and whitespace all count as absent; the attribute tells the compiler the
        /// property is non-null after a true result.
        /// </summary>
        [MemberNotNullWhen(true, nameof(PrimaryColor))]
        public bool IsPrimaryColorExist() => !string.IsNullOrWhiteSpace(PrimaryColor);

        [MemberNotNullWhen(true, nameof(BackgroundColor))]
        public bool IsBackgroundColorExist() => !string.IsNullOrWhiteSpace(BackgroundColor);

        [MemberNotNullWhen(true, nameof(Logo))]
        public bool IsLogoExist() => !string.IsNullOrWhiteSpace(Logo);

        [JsonConstructor]
        private FrontendCustomization() { }

        /// <summary>
        /// Only the two colors are copied; Logo stays null in the copy.
        /// </summary>
        public FrontendCustomization(FrontendCustomization customization)
        {
            PrimaryColor = customization.PrimaryColor;
            BackgroundColor = customization.BackgroundColor;
        }

        public async Task SetAsync(string value, CustomizationField field)
        {
            switch (field)
            {
                case CustomizationField.Primary:
                    PrimaryColor = value;
                    break;
                case CustomizationField.Background:
                    BackgroundColor = value;
                    break;
                case CustomizationField.Logo:
                    Logo = value;
                    break;
                default:
                    // An unknown field throws before anything is changed or saved.
                    throw new ArgumentOutOfRangeException(nameof(field), field, null);
            }

            await Provider.SaveGlobalParameterAsync("Frontend", "FrontendCustomization", this);
        }

        public static async Task<FrontendCustomization> CreateAsync()
        {
            return (await Provider.LoadGlobalParameterAsync<FrontendCustomization>("Frontend", "FrontendCustomization")
                    ?? new FrontendCustomization())!;
        }

        /// <summary>
        /// The provider is read from the static runtime instance on each use, so
        /// WorkflowServerRuntime.Instance must be set before any load or save.
        /// </summary>
        private static IPersistenceProvider Provider => WorkflowServerRuntime.Instance.WorkflowRuntime.PersistenceProvider;
    }
}
