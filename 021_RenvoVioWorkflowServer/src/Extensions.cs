/*
 * Small extension helpers for the server: conversions between dictionaries, NameValueCollection
 * and JSON, path and content-type helpers, string and enum parsing, a wrapper that runs a task
 * without awaiting it at the call site, and a command builder for a DbConnection.
 */
using System.Collections.Specialized;
using System.Data.Common;
using Newtonsoft.Json;

namespace RenvoVio.WorkflowServer;

public static class Extensions
{
    public static NameValueCollection ToNameValueCollection<TKey, TValue>(
        this IDictionary<TKey, TValue> dict)
    {
        var nameValueCollection = new NameValueCollection();

        foreach (var kvp in dict)
        {
            // Null dictionary values are kept as null entries rather than skipped; other values
            // and every key go through ToString.
            string value = null;
            if (kvp.Value != null)
                value = kvp.Value.ToString();

            nameValueCollection.Add(kvp.Key.ToString(), value);
        }

        return nameValueCollection;
    }

    public static async void FireAndForget(this Task task, Action success = null, Action<Exception> fail = null)
    {
        try
        {
            // success runs inside the try, so an exception it throws is also passed to fail; with
            // no fail given, any exception is dropped.
            await task.ConfigureAwait(false);
            success?.Invoke();
        }
        catch (Exception e)
        {
            fail?.Invoke(e);
        }
    }


    public static string GetContentTypeByFileName(this string filepath)
    {
        var ext = Path.GetExtension(filepath);

        // Matching uses the lower-cased extension, but the suffix copied into the result keeps the
        // original case; "a.pdf" gives "application/pdf" and a name with no extension gives
        // "application/unknown".
        return ext.ToLower() switch
        {
            ".htm" or ".html" => "text/html; charset=UTF-8",
            ".css" => "text/css; charset=UTF-8",
            ".js" => "text/javascript; charset=UTF-8",
            ".svg" => "image/svg+xml",
            ".jpg" => "image/jpeg",
            ".png" or ".gif" or ".ico" or ".jpeg" => "image/" + ext[1..],
            _ => ext.Length > 1 ? ("application/" + ext[1..]) : "application/unknown",
        };
    }

    internal static string CapitalizeFirst(this string value)
    {
        // Null, empty or whitespace-only strings come back unchanged, so value[0] is never read on
        // them.
        if (String.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return char.ToUpper(value[0]) + value[1..];
    }

    /// <summary>
    /// "/a//b/" gives "a", "b": empty segments are dropped.
    /// </summary>
    public static IEnumerable<string> GetPathSegments(this string path)
    {
        return (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
    }

    public static TEnum AsEnum<TEnum>(this string s) where TEnum : Enum
    {
        // Parsing ignores case; a string that does not parse gives default(TEnum), the zero value
        // of the enum.
        return Enum.TryParse(typeof(TEnum), s, true, out var enumValue) ? (TEnum)enumValue : default;
    }


    public static IDictionary<string, object> ToDictionary(this NameValueCollection source)
    {
        // Each value is read as JSON when possible, so "5" becomes a number and "true" a bool,
        // while text that is not valid JSON, such as "abc", is kept as the raw string.
        return source.AllKeys.ToDictionary(k => k, k =>
        {
            try
            {
                return JsonConvert.DeserializeObject(source[k]);
            }
            catch (Exception)
            {
                return (object)source[k];
            }
        });
    }

    public static string ToJson(this NameValueCollection form)
    {
        return JsonConvert.SerializeObject(form.ToDictionary());
    }

    public static T FromJson<T>(this NameValueCollection form)
    {
        // The form goes through JSON and back, so values holding JSON text become typed members of
        // T.
        return JsonConvert.DeserializeObject<T>(form.ToJson());
    }

    /// <summary>
    /// A command on the connection with the given text, for the SQL the user sync tables are
    /// built with.
    /// </summary>
    public static DbCommand CreateCommand(this DbConnection connection, string commandText)
    {
        // This calls DbConnection's own CreateCommand, because an instance method is chosen over
        // this extension, so there is no recursion.
        var command = connection.CreateCommand();
        command.CommandText = commandText;
        return command;
    }
}
