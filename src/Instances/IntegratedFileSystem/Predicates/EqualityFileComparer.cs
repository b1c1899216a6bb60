/*
 * File counterpart of the directory comparer: it turns a predicate and a hash delegate into an
 * IEqualityComparer for FileInfo, for use with LINQ set and sequence operations.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace BelveNex.Triggers.Stock.Runtime.Instances.IntegratedFileSystem.Predicates
{
    public class EqualityFileComparer : IEqualityComparer<FileInfo>
    {
        private readonly Func<FileInfo, FileInfo, bool> predicate;
        private readonly Func<FileInfo, int> getHashCode;

        public EqualityFileComparer(Func<FileInfo, FileInfo, bool> predicate, Func<FileInfo, int> getHashCode)
        {
            try
            {
                // A null delegate causes an ArgumentNullException, which the catch below rewraps
                // as the inner exception of a plain Exception.
                this.predicate = predicate?? throw new ArgumentNullException(nameof(predicate));
                this.getHashCode = getHashCode?? throw new ArgumentNullException(nameof(getHashCode));
            }
            catch (Exception ex)
            {
                throw new Exception("in EqualityFileComparer function.", ex);
            }
        }

        public bool Equals(FileInfo fileInfo1, FileInfo fileInfo2)
        {
            return this.predicate?.Invoke(fileInfo1, fileInfo2) ?? false;
        }

        /// <summary>
        /// Must agree with the predicate: files it treats as equal need equal hashes, or Except
        /// will never compare them.
        /// </summary>
        public int GetHashCode(FileInfo fileInfo)
        {
            return this.getHashCode?.Invoke(fileInfo) ?? string.Empty.GetHashCode();
        }
    }
}
