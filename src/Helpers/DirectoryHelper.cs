/*
 * Clears read-only state and grants write rights on directory trees, and creates directories
 * together with their missing parents. ClearReadOnlyDeep walks a tree recursively and resets each
 * directory's and file's attributes to Normal. TryCreateDirectoryWithFullAccess creates a folder
 * if needed, grants the built-in Users group Modify rights, then strips only the ReadOnly bit from
 * the folder and everything beneath it. Any failure in that sequence is logged rather than thrown.
 */
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace App.Helpers
{
    public static class DirectoryHelper
    {
        /// <summary>
        /// Works depth-first: the current directory and its immediate files are reset before the
        /// method recurses into each subdirectory, so the whole tree under the given directory ends
        /// up Normal.
        /// </summary>
        public static void ClearReadOnlyDeep(DirectoryInfo parentDirectory)
        {
            ClearReadOnly(parentDirectory);
            parentDirectory.GetDirectories().ToList().ForEach((i) =>
            {
                ClearReadOnlyDeep(i);
            });
        }

        private static void ClearReadOnly(DirectoryInfo parentDirectory)
        {
            // Assigning Normal replaces every attribute, so Hidden, System and the rest are
            // dropped along with ReadOnly.
            parentDirectory.Attributes = FileAttributes.Normal;
            parentDirectory.GetFiles().ToList().ForEach((i) =>
            {
                i.Attributes = FileAttributes.Normal;
            });
        }

        public static void CreateDirectoryRecursively(string path)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Path cannot be null or empty.", nameof(path));

            // An existing path ends the recursion. Missing ancestors are created from the root
            // downward because the parent call returns before this level's CreateDirectory runs:
            // for C:\a\b with only C:\ present, the calls go C:\a\b, then C:\a, then C:\ (exists),
            // after which C:\a and then C:\a\b are created.
            if (Directory.Exists(path))
                return;

            var parentPath = Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a root path, which stops the recursion there.
            if (!string.IsNullOrEmpty(parentPath))
                CreateDirectoryRecursively(parentPath);

            Directory.CreateDirectory(path);
        }

        public static void TryCreateDirectoryWithFullAccess(string directoryPath, ILogger logger)
        {
            try
            {
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // ACL changes run before attribute clearing; if they throw, the read-only pass is
                // skipped and only the log entry remains.
                SetFullAccessRights(directoryPath);
                RemoveReadOnlyAttribute(directoryPath);
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }
        }

        private static void SetFullAccessRights(string directoryPath)
        {
            var directoryInfo = Directory.GetAccessControl(directoryPath);
            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var hasModifyAccess = false;

            // Inherited rules are included, so a Modify grant inherited from a parent folder also
            // counts and no explicit rule is added.
            foreach (FileSystemAccessRule rule in directoryInfo.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                // Проверяем, есть ли уже доступ на изменение (без смены прав и владельца) для группы "Пользователи"
                if (rule.AccessControlType == AccessControlType.Allow &&
                    rule.FileSystemRights.HasFlag(FileSystemRights.Modify) &&
                    rule.IdentityReference.Equals(usersSid))
                {
                    hasModifyAccess = true;
                    break;
                }
            }

            if (!hasModifyAccess)
            {
                // The new rule inherits to subfolders and files, so content created later under
                // this folder also gets Modify for Users.
                directoryInfo.AddAccessRule(new FileSystemAccessRule(
                    usersSid,
                    FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow
                ));

                // AddAccessRule only changes the in-memory security object; this call writes it
                // back to the directory.
                Directory.SetAccessControl(directoryPath, directoryInfo);
            }
        }


        private static void RemoveReadOnlyAttribute(string directoryPath)
        {
            var directoryInfo = new DirectoryInfo(directoryPath);

            // Снятие режима "Только для чтения" с директории
            RemoveAttribute(directoryInfo);

            // Снятие режима "Только для чтения" со всех файлов и подпапок
            foreach (var file in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
            {
                RemoveAttribute(file);
            }

            foreach (var subDir in directoryInfo.GetDirectories("*", SearchOption.AllDirectories))
            {
                RemoveAttribute(subDir);
            }
        }

        private static void RemoveAttribute(FileSystemInfo fileSystemInfo)
        {
            // Only the ReadOnly bit is cleared and other attributes stay, so Hidden|ReadOnly
            // becomes Hidden.
            if ((fileSystemInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                // Снятие атрибута "Только для чтения"
                fileSystemInfo.Attributes &= ~FileAttributes.ReadOnly;
            }
        }
    }
}
