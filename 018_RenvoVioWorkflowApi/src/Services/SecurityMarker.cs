/*
 * Declares an empty class with no members, usable only as a type marker.
 */
namespace RenvoVio.Workflow.Api.Services;

#pragma warning disable CA1050 // Declare types in namespaces
internal class SecurityMarker;
#pragma warning restore CA1050 // Declare types in namespaces
