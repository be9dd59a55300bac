/*
 * Writes, copies and replaces save data on disk so that a destination is either left as it was or
 * fully replaced. New content first goes to a sibling ".qol-tmp-" path with a random suffix, and
 * only a finished temporary file or directory is swapped into place. File writes go through
 * CreateTemporaryPath, EnsureParentDirectory and CommitTemporaryFile. Directory replacement copies
 * into a temporary directory, moves any existing destination aside as a backup, moves the copy in,
 * and tries to move the backup back if a step throws. The public methods report failure as false
 * and log through the optional logger.
 */
using BepInEx.Logging;
using System;
using System.IO;
using System.Text;

namespace QoL_Unknown
{
    internal static class SaveFileStore
    {
        /// <summary>
        /// Passes the checks in TryGetSavePath because it has no directory part and ends in ".sv".
        /// </summary>
        internal const string DefaultSaveFileName = "save.sv";

        /// <summary>
        /// Accepts only a bare file name. Path.GetFileName strips any directory part, so
        /// "saves/a.sv" yields "a.sv", which differs from the input and is rejected. "slot1.SV"
        /// passes because the extension check ignores case. On every rejection path stays null.
        /// </summary>
        internal static bool TryGetSavePath(string saveFolder, string fileName, out string path)
        {
            path = null;

            if (string.IsNullOrWhiteSpace(saveFolder) || string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            string safeName = Path.GetFileName(fileName);
            if (!string.Equals(safeName, fileName, StringComparison.Ordinal) ||
                !safeName.EndsWith(".sv", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            path = Path.Combine(saveFolder, safeName);
            return true;
        }

        /// <summary>
        /// A failed copy leaves the destination untouched, because only a complete temporary copy
        /// is committed. The operation text is used only to build log messages. Returns false for a
        /// missing source and for any exception; in the exception case it also deletes the
        /// temporary file.
        /// </summary>
        internal static bool TryCopyAtomic(string sourcePath, string destinationPath, ManualLogSource logger, string operation)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) ||
                string.IsNullOrWhiteSpace(destinationPath) ||
                !File.Exists(sourcePath))
            {
                logger?.LogWarning("Cannot " + operation + ": source file is missing.");
                return false;
            }

            // The temporary path is built before the try so that the catch block can clean it up.
            string tempPath = CreateTemporaryPath(destinationPath);

            try
            {
                EnsureParentDirectory(destinationPath);
                File.Copy(sourcePath, tempPath, overwrite: true);
                CommitTemporaryFile(tempPath, destinationPath);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError("Failed to " + operation + ": " + ex);
                TryDelete(tempPath, logger, "clean up temporary file for " + operation);
                return false;
            }
        }

        internal static bool TryWriteAllTextAtomic(string destinationPath, string contents, ManualLogSource logger, string operation)
        {
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                logger?.LogWarning("Cannot " + operation + ": destination path is empty.");
                return false;
            }

            string tempPath = CreateTemporaryPath(destinationPath);

            try
            {
                EnsureParentDirectory(destinationPath);
                // Null contents produce an empty file. UTF8Encoding(false) writes no byte-order
                // mark.
                File.WriteAllText(tempPath, contents ?? string.Empty, new UTF8Encoding(false));
                CommitTemporaryFile(tempPath, destinationPath);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError("Failed to " + operation + ": " + ex);
                TryDelete(tempPath, logger, "clean up temporary file for " + operation);
                return false;
            }
        }

        /// <summary>
        /// A blank or absent path counts as already deleted and returns true, so false means only
        /// that File.Delete threw.
        /// </summary>
        internal static bool TryDelete(string path, ManualLogSource logger, string operation)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return true;
            }

            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Failed to " + operation + ": " + ex.Message);
                return false;
            }
        }

        internal static bool TryReplaceDirectory(string sourceDirectory, string destinationDirectory, ManualLogSource logger, string operation)
        {
            if (string.IsNullOrWhiteSpace(sourceDirectory) ||
                string.IsNullOrWhiteSpace(destinationDirectory) ||
                !Directory.Exists(sourceDirectory))
            {
                logger?.LogWarning("Cannot " + operation + ": source directory is missing.");
                return false;
            }

            // Each name gets its own GUID, so the temporary and backup names differ from each
            // other and from leftovers of earlier calls. For example, "Saves" becomes
            // "Saves.qol-tmp-" followed by 32 hex digits.
            string tempDirectory = destinationDirectory + ".qol-tmp-" + Guid.NewGuid().ToString("N");
            string backupDirectory = destinationDirectory + ".qol-backup-" + Guid.NewGuid().ToString("N");
            // Records whether this call moved the old destination aside, so the catch block only
            // restores a backup this call created.
            bool destinationWasMoved = false;

            try
            {
                CopyDirectory(sourceDirectory, tempDirectory);

                if (Directory.Exists(destinationDirectory))
                {
                    Directory.Move(destinationDirectory, backupDirectory);
                    destinationWasMoved = true;
                }

                Directory.Move(tempDirectory, destinationDirectory);

                if (destinationWasMoved)
                {
                    // By this point the new directory is already in place. A failed delete here
                    // only logs a warning, still returns true, and leaves the backup on disk.
                    TryDeleteDirectory(backupDirectory, logger, "remove old directory after " + operation);
                }

                return true;
            }
            catch (Exception ex)
            {
                logger?.LogError("Failed to " + operation + ": " + ex);
                TryDeleteDirectory(tempDirectory, logger, "clean up temporary directory for " + operation);

                // Rolls back only when the new copy never reached the destination and the backup
                // still exists. If the move back fails, the backup path is logged so the old data
                // can be recovered by hand.
                if (destinationWasMoved && !Directory.Exists(destinationDirectory) && Directory.Exists(backupDirectory))
                {
                    try
                    {
                        Directory.Move(backupDirectory, destinationDirectory);
                    }
                    catch (Exception rollbackEx)
                    {
                        logger?.LogError(
                            "Failed to roll back " + operation + ". Recovery directory remains at '" +
                            backupDirectory + "': " + rollbackEx);
                    }
                }

                return false;
            }
        }

        internal static bool TryDeleteDirectory(string path, ManualLogSource logger, string operation)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return true;
            }

            try
            {
                Directory.Delete(path, recursive: true);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Failed to " + operation + ": " + ex.Message);
                return false;
            }
        }

        private static string CreateTemporaryPath(string destinationPath)
        {
            return destinationPath + ".qol-tmp-" + Guid.NewGuid().ToString("N");
        }

        private static void EnsureParentDirectory(string path)
        {
            string directory = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part, which Directory.CreateDirectory would
            // reject.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        private static void CommitTemporaryFile(string temporaryPath, string destinationPath)
        {
            // File.Replace needs an existing destination; passing null as the backup name keeps no
            // extra copy. A first-time write falls through to a plain move.
            if (File.Exists(destinationPath))
            {
                File.Replace(temporaryPath, destinationPath, null);
                return;
            }

            File.Move(temporaryPath, destinationPath);
        }

        private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
        {
            Directory.CreateDirectory(destinationDirectory);

            // Creating every subdirectory first also reproduces empty ones, which the file loop
            // alone would miss.
            foreach (string directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                // The relative part is what follows the source prefix, with leading separators
                // trimmed. For example, source "A" and directory "A\b\c" give "b\c".
                string relativePath = directory
                    .Substring(sourceDirectory.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(destinationDirectory, relativePath));
            }

            foreach (string file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relativePath = file
                    .Substring(sourceDirectory.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string destinationPath = Path.Combine(destinationDirectory, relativePath);
                EnsureParentDirectory(destinationPath);
                File.Copy(file, destinationPath, overwrite: true);
            }
        }
    }
}
