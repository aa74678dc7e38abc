/*
 * Stores each workflow scheme as an XML file named "<code>.xml" in a store folder, and keeps
 * per-scheme metadata (inlinable flag, inlined scheme codes, tags) in a single
 * workflow-settings.json dictionary in the same folder, keyed by scheme code. Metadata reads
 * through GetProperties first fill in entries for XML files that have no JSON entry yet, by
 * strictly parsing the scheme and asking the runtime builder for its inlined schemes. Tag changes
 * update both the JSON entry and the tags inside the XML file. Every metadata write serializes and
 * overwrites the whole JSON file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Fault;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;

namespace RenvoVio.Workflow.Core.Persistence
{
    public class SchemeFilePersistence
    {
        #region Fields

        private readonly string _storePath;
        private readonly WorkflowRuntime _runtime;

        private const string PropertiesFileName = "workflow-settings.json";

        private string PropertiesFile => Path.Combine(_storePath, PropertiesFileName);

        #endregion

        #region Constructors

        /// <summary>
        /// No argument is validated here; _runtime is used only to parse schemes while filling in
        /// missing metadata and to rewrite tags in scheme XML.
        /// </summary>
        public SchemeFilePersistence(string storePath, WorkflowRuntime runtime)
        {
            _storePath = storePath;
            _runtime = runtime;
        }

        #endregion

        #region Public methods

        public void AddSchemeTags(string schemeCode, IEnumerable<string> tags)
        {
            // Existing tags come first, followed by the given ones, and the combined list goes
            // through UpdateSchemeTags.
            UpdateSchemeTags(schemeCode, schemeTags => schemeTags.Concat(tags).ToList());
        }

        public List<string> GetInlinedSchemeCodes()
        {
            // Goes through GetProperties, so XML schemes without a JSON entry are parsed and
            // recorded before the filter runs.
            return GetProperties().Where(kvp => kvp.Value.CanBeInlined).Select(kvp => kvp.Key).ToList();
        }

        public List<string> GetRelatedByInliningSchemeCodes(string schemeCode)
        {
            // Reads only the JSON file, so a scheme whose XML has never been passed through
            // GetProperties is not considered.
            return GetPropertiesFromFile().Where(kvp => kvp.Value.InlinedSchemes.Contains(schemeCode)).Select(kvp => kvp.Key).ToList();
        }

        public XElement GetScheme(string code)
        {
            var fileName = GetFileName(code);
            // A missing file is reported as SchemeNotFoundException with the WorkflowProcessScheme
            // location.
            return File.Exists(fileName) ? XElement.Load(fileName) : throw SchemeNotFoundException.Create(code, SchemeLocation.WorkflowProcessScheme);
        }

        public void RemoveSchemeTags(string schemeCode, IEnumerable<string> tags)
        {
            // Keeps every current tag not in the given list; naming a tag the scheme lacks changes
            // nothing.
            UpdateSchemeTags(schemeCode, schemeTags => schemeTags.Where(t => !tags.Contains(t)).ToList());
        }

        public void SaveScheme(string schemeCode, bool canBeInlined, List<string> inlinedSchemes, string scheme, List<string> tags)
        {
            var fileName = GetFileName(schemeCode);
            var properties = new SchemeProperties
            {
                CanBeInlined = canBeInlined,
                InlinedSchemes = inlinedSchemes,
                Tags = tags
            };
            // The JSON entry is written before the scheme text is parsed, so invalid XML throws
            // from XElement.Parse after the metadata is already saved.
            SaveProperties(schemeCode, properties);

            var xelement = XElement.Parse(scheme);
            // Overwrites any existing file for the same code.
            xelement.Save(fileName);
        }

        public List<string> SearchSchemesByTags(IEnumerable<string> tags)
        {
            // A null or empty tag list throws instead of matching everything.
            if (tags == null || !tags.Any())
            {
                throw new ArgumentException("tags should be not null and not empty");
            }

            // A scheme matches when at least one of its tags is among the given ones.
            return GetProperties().Where(kvp => kvp.Value.Tags.Any(t => tags.Contains(t))).Select(kvp => kvp.Key).ToList();
        }

        public void SetSchemeTags(string schemeCode, IEnumerable<string> tags)
        {
            // The current tags are ignored and fully replaced.
            UpdateSchemeTags(schemeCode, schemeTags => tags.ToList());
        }

        public List<string> GetSchemeCodes()
        {
            // Lists codes from the XML files alone, whether or not they have JSON entries.
            return Directory.GetFiles(_storePath, "*.xml").Select(Path.GetFileNameWithoutExtension).ToList();
        }

        public void DeleteScheme(string schemeCode)
        {
            string fileName = GetFileName(schemeCode);
            if (!File.Exists(fileName))
            {
                throw SchemeNotFoundException.Create(schemeCode, SchemeLocation.WorkflowProcessScheme);
            }

            // Existence is checked first, so nothing is deleted or rewritten for an unknown code;
            // the JSON entry is dropped after the file, and a code with no entry leaves the
            // dictionary unchanged.
            File.Delete(fileName);

            var allProps = GetPropertiesFromFile();
            allProps.Remove(schemeCode);

            using (StreamWriter sw = File.CreateText(PropertiesFile))
            {
                new JsonSerializer().Serialize(sw, allProps);
            }
        }

        #endregion

        #region Private methods

        private void SaveProperties(string code, SchemeProperties properties)
        {
            SaveProperties(GetPropertiesFromFile(), code, properties);
        }

        private void SaveProperties(Dictionary<string, SchemeProperties> allProps, string code, SchemeProperties properties)
        {
            // The indexer adds or replaces the entry, then File.CreateText truncates the file and
            // the whole dictionary is written back.
            allProps[code] = properties;
            using StreamWriter sw = File.CreateText(PropertiesFile);
            new JsonSerializer().Serialize(sw, allProps);
        }

        private Dictionary<string, SchemeProperties> GetProperties()
        {
            var allProps = GetPropertiesFromFile();
            var parser = new XmlWorkflowParser();
            // Backfill: each XML file whose name has no JSON entry gets one built from the parsed
            // scheme.
            foreach (var file in Directory.GetFiles(_storePath, "*.xml"))
            {
                var filename = Path.GetFileNameWithoutExtension(file);

                if (!allProps.ContainsKey(filename))
                {
                    // Parsing is strict, and the builder's async call is waited on synchronously
                    // through Result.
                    var scheme = parser.Parse(_runtime,XElement.Load(file), SchemeParsingType.Strict);
                    (var validInlinedSchemes, var invalidInlinedSchemes, _) = _runtime.Builder.GetInlineSchemesAsync(scheme).Result;
                    // Any invalid inlined scheme aborts with SchemeNotValidException; entries
                    // already backfilled for earlier files in this loop stay saved.
                    if (invalidInlinedSchemes != null && invalidInlinedSchemes.Any())
                        throw new SchemeNotValidException("Can't read inlined schemes for " + scheme.Name);

                    // Each new entry is saved at once, so the full JSON file is rewritten once per
                    // backfilled scheme.
                    SaveProperties(allProps, filename, new SchemeProperties
                    {
                        CanBeInlined = scheme.CanBeInlined,
                        Tags = scheme.Tags,
                        InlinedSchemes = validInlinedSchemes
                    });
                }
            }

            return allProps;
        }

        private Dictionary<string, SchemeProperties> GetPropertiesFromFile()
        {
            var allProps = new Dictionary<string, SchemeProperties>();
            var file = PropertiesFile;
            var serializer = new JsonSerializer();
            // With no JSON file yet, an empty dictionary is returned.
            if (File.Exists(file))
            {
                using (StreamReader sr = File.OpenText(file))
                {
                    using (JsonTextReader reader = new JsonTextReader(sr))
                    {
                        allProps = serializer.Deserialize<Dictionary<string, SchemeProperties>>(reader);
                    }
                }
            }

            return allProps;
        }

        private SchemeProperties GetProperties(Dictionary<string, SchemeProperties> allProps, string schemeCode)
        {
            // A missing entry throws SchemeNotFoundException with the WorkflowScheme location,
            // unlike the WorkflowProcessScheme location used for a missing XML file.
            if (allProps.ContainsKey(schemeCode))
            {
                return allProps[schemeCode];
            }

            throw SchemeNotFoundException.Create(schemeCode, SchemeLocation.WorkflowScheme);
        }

        private string GetFileName(string schemeCode)
        {
            var fileName = Path.Combine(_storePath, $"{schemeCode}.xml");
            // An empty store path means the current directory; the trailing separator makes the
            // prefix check stop at a folder boundary, so with store "/data/s" a path
            // "/data/s2/x.xml" does not match "/data/s/".
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(_storePath) ? "." : _storePath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, $"{schemeCode}.xml"));
            // Example: code "../other" resolves to "/data/other.xml", which does not start with
            // "/data/s/", so it throws.
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new ArgumentException("Scheme code must refer to a file inside the store folder", nameof(schemeCode));
            }

            // The check uses the normalized path, but the returned value is the plain combination
            // of store path and code.
            return fileName;
        }

        private void UpdateSchemeTags(string schemeCode, Func<List<string>, List<string>> getNewTags)
        {
            // GetProperties may backfill other schemes first; the requested code must then have an
            // entry or GetProperties(allProps, code) throws.
            var allProps = GetProperties();
            var props = GetProperties(allProps, schemeCode);
            var newTags = getNewTags(props.Tags);
            props.Tags = TagHelper.PrepareTagsList(newTags);
            SaveProperties(allProps, schemeCode, props);

            // After the JSON save, the XML is reloaded, its tags replaced through TagHelper, and
            // the file overwritten; a missing XML file throws here after the JSON was already
            // written.
            var xelement = XElement.Parse(TagHelper.ReplaceTagsInScheme(_runtime.Builder, GetScheme(schemeCode).ToString(), newTags));
            xelement.Save(GetFileName(schemeCode));
        }

        #endregion
    }
}
