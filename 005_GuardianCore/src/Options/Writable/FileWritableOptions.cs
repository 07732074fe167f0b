/*
 * Keeps one named JSON section of a settings file as a typed object. Value loads that section
 * lazily and caches it. Update reloads the file, lets the caller change the object, saves it and
 * recaches it. Save replaces only its own section, keeps every other top-level key, writes through
 * a temp file that is then swapped in, and resets ACLs to inherited. A parse failure in Load or
 * Save sets a flag that makes later Update calls throw. Reads, writes and cache resets all go
 * through one lock per instance.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using Guardian.Core.Helpers;
using Guardian.Core.Options.Writable.Interfaces;
using Microsoft.Extensions.Options;

namespace Guardian.Core.Options.Writable
{
    /// <summary>
    /// File-backed writable options. On each write it reloads the file, mutates
    /// only the matching section in-place, and rewrites the file atomically.
    /// Sections not managed by this wrapper are preserved.
    /// </summary>
    public class FileWritableOptions<T> : IWritableOptions<T> where T : class, new()
    {
        private readonly string _filePath;
        private readonly string _section;
        private readonly object _lock = new();
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<FileWritableOptions<T>>();
        /// <summary>
        /// Value hands out this same instance. Edits made to it directly are never saved, and they
        /// are lost when Update replaces the cache with a freshly loaded object.
        /// </summary>
        private T? _cache;
        /// <summary>
        /// Set by Load or Save on malformed JSON and not cleared anywhere here, so every later
        /// Update on this instance throws, even after the file is repaired on disk.
        /// </summary>
        private bool _refusedDueToParseFailure;

        public FileWritableOptions(string filePath, string section)
        {
            _filePath = filePath;
            _section = section;
        }

        public T Value
        {
            get
            {
                lock (_lock)
                {
                    // The cache is null at start or after Invalidate, which triggers a disk load.
                    // If Load rethrows a parse error, the cache stays null and the next read tries
                    // again.
                    if (_cache != null)
                    {
                        return _cache;
                    }

                    _cache = Load();
                    return _cache;
                }
            }
        }

        /// <summary>
        /// The name is ignored; every name returns this section's Value.
        /// </summary>
        public T Get(string? name) => Value;

        public void Update(Action<T> applyChanges)
        {
            lock (_lock)
            {
                if (_refusedDueToParseFailure)
                {
                    throw new InvalidOperationException(
                        $"Refusing to write '{_filePath}' because it failed to parse on load. " +
                        "Inspect the file manually and either repair the JSON or move it aside.");
                }

                // Reads the file fresh instead of using _cache, so any change written since the
                // last load becomes the base for applyChanges.
                T current = Load();
                applyChanges(current);
                Save(current);
                // The cache is replaced only after Save succeeds; if applyChanges or Save throws,
                // the previous cache stays.
                _cache = current;
            }
        }

        /// <summary>
        /// Force the cache to reload next time Value is read.
        /// </summary>
        internal void Invalidate()
        {
            lock (_lock)
            {
                _cache = null;
            }
        }

        private T Load()
        {
            // A missing file, a whitespace-only file, a JSON null root and a missing section all
            // yield a fresh default T rather than an error.
            if (!File.Exists(_filePath))
            {
                return new T();
            }

            string json = File.ReadAllText(_filePath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return new T();
            }

            JsonObject? root;
            try
            {
                root = JsonNode.Parse(json)?.AsObject();
            }
            catch (JsonException ex)
            {
                // Never silently substitute defaults: a later Update() would then
                // write defaults back over the file and destroy any manual repair.
                _refusedDueToParseFailure = true;
                _logger.Fatal(ex, "Cannot parse '{File}' (section '{Section}'). Refusing to load defaults — " +
                                  "this would silently destroy credentials on next write. Inspect the file manually " +
                                  "and restore from backup, or move it aside so a fresh one is built.",
                    _filePath, _section);
                throw;
            }

            // Exact-key lookup: with section "Api" in {"Api":{...},"Log":{...}}, only the Api
            // object is read.
            JsonNode? sectionNode = root?[_section];
            if (sectionNode == null)
            {
                return new T();
            }

            // The section is reserialized to text and bound case-insensitively, so a key like
            // "apiKey" fills ApiKey.
            return JsonSerializer.Deserialize<T>(sectionNode.ToJsonString(), JsonDefaults.CaseInsensitive) ?? new T();
        }

        private void Save(T value)
        {
            // CreateDirectory succeeds whether or not the folder exists, so the first save can
            // create it.
            string dir = Path.GetDirectoryName(_filePath)!;
            Directory.CreateDirectory(dir);

            JsonObject root;
            if (File.Exists(_filePath))
            {
                string existing = File.ReadAllText(_filePath);
                if (string.IsNullOrWhiteSpace(existing))
                {
                    // A blank file is treated like no file: the new root holds only this section.
                    root = [];
                }
                else
                {
                    JsonNode? parsed;
                    try
                    {
                        // Refuse to overwrite a malformed file. Replacing it with
                        // a fresh {} would silently delete every other section.
                        parsed = JsonNode.Parse(existing);
                    }
                    catch (JsonException ex)
                    {
                        _refusedDueToParseFailure = true;
                        _logger.Fatal(ex, "Refusing to save '{File}' — existing content failed to parse. " +
                                          "Inspect manually before any Update() can succeed.", _filePath);
                        throw;
                    }

                    // A file holding JSON null also starts from an empty root.
                    root = parsed?.AsObject() ?? [];
                }
            }
            else
            {
                root = [];
            }

            // Only this section's key is replaced: saving "B" into {"A":1,"B":{}} keeps "A":1
            // unchanged. Default serializer options write T's property names as declared, which
            // Load's case-insensitive read accepts.
            root[_section] = JsonNode.Parse(JsonSerializer.Serialize(value));

            string pretty = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });

            // Atomic replace: write to temp file, then rename.
            string tmpPath = _filePath + ".tmp";
            // The full text goes to a sibling .tmp file first, so the real file is never left
            // half-written; any leftover .tmp is overwritten.
            File.WriteAllText(tmpPath, pretty);

            if (File.Exists(_filePath))
            {
                // Replace swaps the temp file in over the existing file with no backup. Move is
                // used on first save because Replace needs an existing target.
                File.Replace(tmpPath, _filePath, null);
            }
            else
            {
                File.Move(tmpPath, _filePath);
            }

            // Reset ACL to inherited parent permissions to clean up any tightened
            // ACLs we may have carried over.
            ResetAclToInherited(_filePath, false);
            // The directory is reset as well, so its explicit rules are removed and the folder
            // falls back to what its parent grants.
            ResetAclToInherited(dir!, true);
        }

        /// <summary>
        /// Windows-only. Turns inheritance back on for a file or folder and strips every explicit
        /// rule, leaving only inherited entries. Any failure is logged as a warning and swallowed,
        /// so the save still stands.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void ResetAclToInherited(string path, bool isDirectory)
        {
            try
            {
                if (isDirectory)
                {
                    DirectoryInfo di = new(path);
                    DirectorySecurity ds = di.GetAccessControl();
                    // false switches protection off so parent rules apply again; the second
                    // argument only matters when protection is on.
                    ds.SetAccessRuleProtection(false, true);
                    // Selects explicit rules only, identified by SID, so inherited rules are left
                    // in place.
                    foreach (FileSystemAccessRule rule in ds.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                    {
                        ds.RemoveAccessRule(rule);
                    }
                    di.SetAccessControl(ds);
                }
                else
                {
                    FileInfo fi = new(path);
                    FileSecurity fs = fi.GetAccessControl();
                    fs.SetAccessRuleProtection(false, true);
                    foreach (FileSystemAccessRule rule in fs.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                    {
                        fs.RemoveAccessRule(rule);
                    }
                    fi.SetAccessControl(fs);
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Could not reset ACL on '{Path}'", path);
            }
        }
    }
}
