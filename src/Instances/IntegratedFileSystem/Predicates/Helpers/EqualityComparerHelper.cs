/*
 * Pairs equality and hash functions that classify how two file or directory snapshots relate:
 * unchanged, renamed, updated in size or attributes, updated and renamed, and the directory
 * counterparts. Each Equals method compares name, UTC creation time, attributes and, for files,
 * Length, and requires some of these fields to match and others to differ. Its paired GetHashCode
 * hashes only fields that Equals requires to match, so any pair it accepts hashes alike. Every
 * method rejects null and rethrows any failure wrapped in a plain Exception that names the
 * function.
 */
using System;
using System.IO;

namespace BelveNex.Triggers.Stock.Runtime.Instances.IntegratedFileSystem.Predicates.Helpers
{
    public static class EqualityComparerHelper
    {
        /// <summary>
        /// True only when name, length, UTC creation time and attributes all match. FileInfo.Name
        /// has no directory part, so same-named files in different folders can compare equal.
        /// </summary>
        public static bool EqualsFiles(FileInfo fileInfo1, FileInfo fileInfo2)
        {
            bool result;
            try
            {
                if (fileInfo1 == null)
                {
                    throw new ArgumentNullException("fileInfo1");
                }
                
                if (fileInfo2 == null)
                {
                    throw new ArgumentNullException("fileInfo2");
                }
                result = fileInfo1.Name == fileInfo2.Name
                         && fileInfo1.Length == fileInfo2.Length
                         && fileInfo1.CreationTimeUtc == fileInfo2.CreationTimeUtc
                         && fileInfo1.Attributes == fileInfo2.Attributes;
            }
            catch (Exception ex)
            {
                // An ArgumentNullException, or a FileInfo property failure such as reading Length
                // of a file that no longer exists, reaches callers only as the InnerException of
                // this plain Exception.
                throw new Exception("In EqualsFiles function.", ex);
            }
            return result;
        }

        public static int GetHashCodeFiles(FileInfo fileInfo)
        {
            string hashCode;
            try
            {
                if (fileInfo == null)
                    throw new ArgumentNullException("fileInfo");

                // Fields are concatenated with no separator, so name "a1" with length 23 and name
                // "a12" with length 3 both start "a123". Such collisions only cost an extra Equals
                // call.
                hashCode = string.Format("{0}{1}{2}{3}", fileInfo.Name, fileInfo.Length, fileInfo.CreationTimeUtc, fileInfo.Attributes);
            }
            catch (Exception ex)
            {
                throw new Exception("in GetHashCodeFiles function.", ex);
            }
            // string.GetHashCode is not guaranteed to be stable across processes or runtime
            // versions, so these hashes suit in-memory sets and dictionaries only.
            return hashCode.GetHashCode();
        }

        /// <summary>
        /// Matches a file whose name changed while its length, creation time and attributes stayed
        /// the same. A file compared with itself gives false because the names are equal.
        /// </summary>
        public static bool EqualsRenamedFiles(FileInfo fileInfo1, FileInfo fileInfo2)
        {
            bool result;
            try
            {
                if (fileInfo1 == null)
                {
                    throw new ArgumentNullException("fileInfo1");
                }

                if (fileInfo2 == null)
                {
                    throw new ArgumentNullException("fileInfo2");
                }

                result = fileInfo1.Name != fileInfo2.Name
                         && fileInfo1.Length == fileInfo2.Length
                         && fileInfo1.CreationTimeUtc == fileInfo2.CreationTimeUtc
                         && fileInfo1.Attributes == fileInfo2.Attributes;
            }
            catch (Exception ex)
            {
                throw new Exception("in EqualsRenamedFiles function.", ex);
            }
            return result;
        }

        /// <summary>
        /// Name is left out because a matching pair must differ in name; including it would put
        /// renamed pairs into different buckets.
        /// </summary>
        public static int GetHashCodeRenamed(FileInfo fileInfo)
        {
            string hashCode;
            try
            {
                if (fileInfo == null)
                    throw new ArgumentNullException("fileInfo");

                hashCode = string.Format("{0}{1}{2}", fileInfo.Length, fileInfo.CreationTimeUtc, fileInfo.Attributes);
            }
            catch (Exception ex)
            {
                throw new Exception("in GetHashCodeRenamed function.", ex);
            }
            return hashCode.GetHashCode();
        }

        /// <summary>
        /// Example: a.log created at time T grows from 10 to 12 bytes. The same name and creation
        /// time with a different length gives true. An untouched copy gives false because neither
        /// attributes nor length changed.
        /// </summary>
        public static bool EqualsUpdatedFiles(FileInfo fileInfo1, FileInfo fileInfo2)
        {
            bool result;
            try
            {
                if (fileInfo1 == null)
                {
                    throw new ArgumentNullException("fileInfo1");
                }

                if (fileInfo2 == null)
                {
                    throw new ArgumentNullException("fileInfo2");
                }

                result = fileInfo1.Name == fileInfo2.Name
                         && fileInfo1.CreationTimeUtc == fileInfo2.CreationTimeUtc
                         && (fileInfo1.Attributes != fileInfo2.Attributes
                            || fileInfo1.Length != fileInfo2.Length);

            }
            catch (Exception ex)
            {
                throw new Exception("in EqualsUpdatedFiles function.", ex);
            }
            return result;
        }

        public static int GetHashCodeUpdated(FileInfo fileInfo)
        {
           string hashCode;
           try
           {
               if (fileInfo == null)
                    throw new ArgumentNullException("fileInfo");

                // Only name and creation time feed the hash, the two fields EqualsUpdatedFiles
                // requires to be equal, since length and attributes are allowed to differ.
                hashCode = string.Format("{0}{1}", fileInfo.Name, fileInfo.CreationTimeUtc);
                  
            }
           catch (Exception ex)
           {
               throw new Exception("in GetHashCodeUpdated function.", ex);
           }

           return hashCode.GetHashCode();
        }

        /// <summary>
        /// Combines rename and update. The name must differ, at least one of attributes or length
        /// must differ, and creation time must match, because creation time is the only anchor
        /// left.
        /// </summary>
        public static bool EqualsUpdatedRenamedFiles(FileInfo fileInfo1, FileInfo fileInfo2)
        {
            bool result;
            try
            {
                if (fileInfo1 == null)
                {
                    throw new ArgumentNullException("fileInfo1");
                }

                if (fileInfo2 == null)
                {
                    throw new ArgumentNullException("fileInfo2");
                }

                result = fileInfo1.Name != fileInfo2.Name
                         && (fileInfo1.Attributes != fileInfo2.Attributes
                            || fileInfo1.Length != fileInfo2.Length)
                         && fileInfo1.CreationTimeUtc == fileInfo2.CreationTimeUtc;
            }
            catch (Exception ex)
            {
                throw new Exception("in EqualsUpdatedRenamedFiles function.", ex);
            }
            return result;
        }

        public static int GetHashCodeUpdatedRenamed(FileInfo fileInfo)
        {
            string hashCode;
            try
            {
                if (fileInfo == null)
                    throw new ArgumentNullException("fileInfo");

                // With creation time as the only key, every file created at the same formatted
                // instant lands in one bucket, and only EqualsUpdatedRenamedFiles separates them.
                hashCode = string.Format("{0}", fileInfo.CreationTimeUtc);
            }
            catch (Exception ex)
            {
                throw new Exception("in GetHashCodeUpdatedRenamed function.", ex);
            }
            return hashCode.GetHashCode();
        }

        /// <summary>
        /// Directories have no Length here, so a match rests on name, exact UTC creation time and
        /// attributes.
        /// </summary>
        public static bool EqualsDirectory(DirectoryInfo directoryInfo1, DirectoryInfo directoryInfo2)
        {
            bool result;
            try
            {
                if (directoryInfo1 == null)
                {
                    throw new ArgumentNullException("directoryInfo1");
                }

                if (directoryInfo2 == null)
                {
                    throw new ArgumentNullException("directoryInfo2");
                }

                result = directoryInfo1.Name == directoryInfo2.Name
                        && directoryInfo1.CreationTimeUtc == directoryInfo2.CreationTimeUtc
                        && directoryInfo1.Attributes == directoryInfo2.Attributes;
            }
            catch (Exception ex)
            {
                throw new Exception("in EqualsDirectory function.", ex);
            }
            return result;
        }

        public static int GetHashCodeDirectory(DirectoryInfo directoryInfo)
        {
            string hashCode;
            try 
            {
                if (directoryInfo == null)
                    throw new ArgumentNullException("DirectoryInfo");

                // Hashing only the Date part of the creation time stays consistent with the exact
                // comparison in EqualsDirectory, since equal timestamps share a date. Directories
                // created on the same day with equal name and attributes collide.
                hashCode = string.Format("{0}{1}{2}", directoryInfo.Name, directoryInfo.CreationTimeUtc.Date, directoryInfo.Attributes);
            }
            catch (Exception ex)
            {
                throw new Exception("in GetHashCodeDirectory function.", ex);
            }
            return hashCode.GetHashCode();
        }

        /// <summary>
        /// A renamed directory has a different name but the same creation time and attributes. A
        /// directory compared with itself gives false.
        /// </summary>
        public static bool EqualsRenamedDirectory(DirectoryInfo directoryInfo1, DirectoryInfo directoryInfo2)
        {
            bool result;
            try
            {
                if (directoryInfo1 == null)
                {
                    throw new ArgumentNullException("directoryInfo1");
                }

                if (directoryInfo2 == null)
                {
                    throw new ArgumentNullException("directoryInfo2");
                }

                result = directoryInfo1.Name != directoryInfo2.Name
                         && directoryInfo1.CreationTimeUtc == directoryInfo2.CreationTimeUtc
                         && directoryInfo1.Attributes == directoryInfo2.Attributes;
            }
            catch (Exception ex)
            {
                throw new Exception("in EqualsRenamedDirectory function.", ex);
            }
            return result;
        }

        public static int GetHashCodeDirectoryRenamed(DirectoryInfo directoryInfo)
        {
            string hashCode;
            try
            {
                if (directoryInfo == null)
                    throw new ArgumentNullException("directoryInfo");

                // Hashes creation time and attributes, which EqualsRenamedDirectory requires to
                // match, and excludes the name, which must differ.
                hashCode = string.Format("{0}{1}", directoryInfo.CreationTimeUtc, directoryInfo.Attributes);
            }
            catch (Exception ex)
            {
                throw new Exception("in GetHashCodeDirectoryRenamed function.", ex);
            }

            return hashCode.GetHashCode();
        }

        /// <summary>
        /// A directory counts as modified only through an attribute change with name and creation
        /// time unchanged. Its contents are not compared.
        /// </summary>
        public static bool EqualsModifiedDirectory(DirectoryInfo directoryInfo1, DirectoryInfo directoryInfo2)
        {
            bool result;
            try
            {
                if (directoryInfo1 == null)
                {
                    throw new ArgumentNullException("directoryInfo1");
                }

                if (directoryInfo2 == null)
                {
                    throw new ArgumentNullException("directoryInfo2");
                }

                result = directoryInfo1.Name == directoryInfo2.Name
                         && directoryInfo1.CreationTimeUtc == directoryInfo2.CreationTimeUtc
                         && directoryInfo1.Attributes != directoryInfo2.Attributes;
            }
            catch (Exception ex)
            {
                throw new Exception("in EqualsDirectoryModified function.", ex);
            }
            return result;
        }

        public static int GetHashCodeDirectoryModified(DirectoryInfo directoryInfo)
        {
            string hashCode;
            try
        {
                if(directoryInfo == null)
                    throw new ArgumentNullException("directoryInfo");

                // Attributes are excluded because a modified pair must differ in them, and only
                // name and creation time are shared.
                hashCode = string.Format("{0}{1}", directoryInfo.Name, directoryInfo.CreationTimeUtc);
            }
            catch (Exception ex)
            {
                throw new Exception("in GetHashCodeDirectoryModified function.", ex);
            }
            return hashCode.GetHashCode();
        }

        /// <summary>
        /// Name and attributes must both differ while creation time matches. A rename alone, or an
        /// attribute change alone, gives false.
        /// </summary>
        public static bool EqualsModifiedRenamedDirectory(DirectoryInfo directoryInfo1, DirectoryInfo directoryInfo2)
        {
            bool result;
            try
            {
                if (directoryInfo1 == null)
                {
                    throw new ArgumentNullException("directoryInfo1");
                }

                if (directoryInfo2 == null)
                {
                    throw new ArgumentNullException("directoryInfo2");
                }

                result = directoryInfo1.Name != directoryInfo2.Name 
                         && directoryInfo1.CreationTimeUtc == directoryInfo2.CreationTimeUtc
                         && directoryInfo1.Attributes != directoryInfo2.Attributes;
            }
            catch (Exception ex)
            {
                throw new Exception("in EqualsModifiedRenamedDirectory function.", ex);
            }
            return result;
        }

        public static int GetHashCodeDirectoryModifiedRenamed(DirectoryInfo directoryInfo)
        {
            string hashCode;
            try
            {
                if (directoryInfo == null)
                    throw new ArgumentNullException("directoryInfo");

                // Only creation time is hashed, the one field EqualsModifiedRenamedDirectory
                // requires to be equal.
                hashCode = string.Format("{0}", directoryInfo.CreationTimeUtc);    
            }
            catch (Exception ex)
            {
                throw new Exception("in GetHashCodeDirectoryModifiedRenamed function.", ex);
            }

            return hashCode.GetHashCode();
        }
    }
}
