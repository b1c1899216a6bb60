/*
 * Turns a pair of delegates into an IEqualityComparer for DirectoryInfo. This lets the watcher use
 * LINQ Except and SequenceEqual with several different rules for when two directories count as
 * equal.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace BelveNex.Triggers.Stock.Runtime.Instances.IntegratedFileSystem.Predicates
{
    public class EqualityDirectoryComparer : IEqualityComparer<DirectoryInfo>
    {
        private readonly Func<DirectoryInfo, DirectoryInfo, bool> predicate;

        private readonly Func<DirectoryInfo, int> getHashCode;

        public EqualityDirectoryComparer(Func<DirectoryInfo, DirectoryInfo, bool> predicate, 
                                           Func<DirectoryInfo, int> getHashCode)
        {
            try 
            {
               // Null delegates are rejected, but the catch rewraps the ArgumentNullException in a
               // plain Exception, keeping it as the inner exception.
               this.predicate = predicate ?? throw new ArgumentNullException(nameof(predicate)); 
                this.getHashCode = getHashCode ?? throw new ArgumentNullException(nameof(getHashCode));
            }
            catch (Exception ex)
            {
                throw new Exception("in EqualityDirectoryComparer function.", ex);
            }
        }

        public bool Equals(DirectoryInfo directoryInfo1, DirectoryInfo directoryInfo2)
        {
            return this.predicate?.Invoke(directoryInfo1, directoryInfo2) ?? false;
        }

        /// <summary>
        /// Except groups entries by this hash before calling Equals. The hash delegate must
        /// therefore return equal values for any two directories the predicate treats as equal.
        /// </summary>
        public int GetHashCode(DirectoryInfo directoryInfo)
        {
            return this.getHashCode?.Invoke(directoryInfo) ?? string.Empty.GetHashCode();
        }
    }
}
