/*
 * Lets two indexed file trees be compared by each entry's path relative to its own tree root.
 * IndexingFileComparerItem pairs an IndexingFile with the root it was found under.
 * IndexingFileComparer supplies matching Equals and GetHashCode, so items from different roots can
 * meet in hashed collections.
 */
using System;
using System.Collections.Generic;
using Alphaleonis.Win32.Filesystem;
using NorveTor.Indexing;
using Utilities.Common;
using Utilities.Extensions;

namespace NorveTor.Comparer
{
    class IndexingFileComparerItem
    {
        public IndexingFile IndexingFile { get; private set; }

        public String RootPath { get; private set; }

        /// <summary>
        /// Assumes FullName begins with RootPath. For example, root "C:\Data" and file
        /// "C:\Data\a.txt" give "\a.txt". A root longer than the full name makes Substring throw.
        /// </summary>
        public String RelatedPath
        {
            get
            {
                return this.IndexingFile.FullName.Substring(this.RootPath.Length);
            }
        }

        internal IndexingFileComparerItem(IndexingFile indexingFile, String rootPath)
        {
            if (indexingFile.IsNull())
            {
                throw new ArgumentNullException("IndexingFile can't be null");
            }

            this.IndexingFile = indexingFile;
            this.RootPath = rootPath;
        }
    }

    class IndexingFileComparer : EqualityComparer<IndexingFileComparerItem>
    {
        /// <summary>
        /// Paths are compared ignoring case. Directories match on path and Length. Files also need
        /// the same ModificationTime, so a file whose time changed but whose size did not counts as
        /// different.
        /// </summary>
        public override bool Equals(IndexingFileComparerItem x, IndexingFileComparerItem y)
        {
            if (x.IndexingFile.IsDirectory != y.IndexingFile.IsDirectory)
            {
                return false;
            }

            if (x.IndexingFile.IsDirectory)
            {
                return String.Compare(x.RelatedPath, y.RelatedPath, true) == 0 &&
                    x.IndexingFile.Length == y.IndexingFile.Length;
            }
            else
            {
                return String.Compare(x.RelatedPath, y.RelatedPath, true) == 0 &&
                    x.IndexingFile.Length == y.IndexingFile.Length &&
                    x.IndexingFile.ModificationTime == y.IndexingFile.ModificationTime;
            }
        }

        /// <summary>
        /// Hashes only the directory flag, the relative path and Length, ignoring case as Equals
        /// does. Leaving ModificationTime out still keeps items that Equals treats as equal hashing
        /// alike.
        /// </summary>
        public override int GetHashCode(IndexingFileComparerItem f)
        {
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(String.Format("{0}{1}{2}",
                f.IndexingFile.IsDirectory,
                f.RelatedPath,
                f.IndexingFile.Length));
        }
    }
}
