using System;
using System.Collections.Generic;
using System.Linq;

namespace Guardian.Core.Helpers
{
    /// <summary>A database folder of the install layout, with which of its files may be copied.</summary>
    public sealed class LegacyDatabaseFolder
    {
        /// <param name="copyableDatabases">Copy-eligible database files, compared case-insensitively; null for a folder whose content is copied wholesale.</param>
        /// <param name="previousVersionIsStopped">Whether no service still runs from the given install; defaults to <see cref="LegacyInstallMigration.NoServiceRunsFrom"/>.</param>
        /// <param name="setAsideWhenReplaced">Whether the folder's databases are set aside before they are replaced.</param>
        public LegacyDatabaseFolder(string relativePath, IEnumerable<string> copyableDatabases = null,
            Func<string, bool> previousVersionIsStopped = null, bool setAsideWhenReplaced = false)
        {
            SetAsideWhenReplaced = setAsideWhenReplaced;

            if (string.IsNullOrWhiteSpace(relativePath))
                throw new ArgumentException("A database folder is required.", nameof(relativePath));

            RelativePath = relativePath;
            // Copied to an array so later changes to the caller's sequence do not change the set.
            CopyableDatabases = copyableDatabases?.ToArray();
            // Null falls back to NoServiceRunsFrom, so this property is never null.
            PreviousVersionIsStopped = previousVersionIsStopped ?? LegacyInstallMigration.NoServiceRunsFrom;
        }

        public string RelativePath { get; }
        /// <summary>Null marks a folder whose content is copied wholesale.</summary>
        public IReadOnlyCollection<string> CopyableDatabases { get; }
        public Func<string, bool> PreviousVersionIsStopped { get; }
        public bool SetAsideWhenReplaced { get; }

        /// <summary>
        /// Null allows every file; an empty list allows none.
        /// </summary>
        internal bool IsCopyable(string databaseFileName) =>
            CopyableDatabases == null
            || CopyableDatabases.Any(name => string.Equals(name, databaseFileName, StringComparison.OrdinalIgnoreCase));
    }
}
