/*
 * Performs the save-file work on disk: copying folder trees, whole-file reads, and file writes or
 * directory swaps that either take full effect or, on failure, try to restore the earlier content.
 * Reads, writes, copies and swaps first run their paths through EnsureNoLinks or EnsureTree, which
 * throw IOException on a reparse point in the path or any ancestor. Swaps stage new content under
 * a TempSibling name and move the old content to another sibling name. They delete that copy only
 * after the new content is in place, and move it back and rethrow on failure. FreshOutput applies
 * the same move-aside step around code that writes a file in place.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SaveManager
{
    internal static class FsUtil
    {
        #region FsUtil  文件 / 目录的安全复制、替换与读写

        /// <summary>
        /// Keeping the temporary name beside path keeps later File.Replace and Move calls within
        /// one volume. Example: C:\saves\a.sav with purpose file_stage gives
        /// C:\saves\_sm_file_stage_ followed by 32 hex digits.
        /// </summary>
        internal static string TempSibling(string path, string purpose)
        {
            string parent = Path.GetDirectoryName(Path.GetFullPath(path));
            return Path.Combine(parent, "_sm_" + purpose + "_" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Walks from the full path up to the root, so a link in any ancestor is refused as well.
        /// Parts that do not exist yet are skipped, which lets callers check a destination before
        /// creating it.
        /// </summary>
        internal static void EnsureNoLinks(string path)
        {
            string full = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(full))
            {
                try
                {
                    if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("不允许通过符号链接或目录联接操作存档：" + full);
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }

                string parent = Path.GetDirectoryName(full);
                if (string.Equals(parent, full, StringComparison.OrdinalIgnoreCase))
                    break;
                full = parent;
            }
        }

        /// <summary>
        /// Each entry is checked before it is descended into, so the walk never follows a link.
        /// Path must be an existing directory.
        /// </summary>
        internal static void EnsureTree(string path)
        {
            EnsureNoLinks(path);
            foreach (string item in Directory.GetFileSystemEntries(path))
            {
                EnsureNoLinks(item);
                if (Directory.Exists(item)) EnsureTree(item);
            }
        }

        public static void CopyDir(string from, string to)
        {
            EnsureNoLinks(from); EnsureNoLinks(to);
            // Trailing separators are trimmed so C:\a\ equals C:\a. Appending a separator before
            // StartsWith stops C:\ab from counting as inside C:\a, while C:\a\b still does.
            string source = Path.GetFullPath(from)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string target = Path.GetFullPath(to)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith(source + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("不能把目录复制到自身或其子目录");
            }

            // Merges into the target: same-named files are overwritten and files only in the
            // target stay. Subdirectories recurse, repeating every check.
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from))
            {
                EnsureNoLinks(f);
                string dest = Path.Combine(to, Path.GetFileName(f));
                EnsureNoLinks(dest);
                File.Copy(f, dest, true);
            }
            foreach (var d in Directory.GetDirectories(from))
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        internal static byte[] ReadFile(string path)
        {
            // 整文件一次读入内存。
            EnsureNoLinks(path);
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        internal static void WriteFile(string path, byte[] bytes)
        {
            EnsureNoLinks(path);
            // CreateNew 防止覆盖已有文件；Flush(true) 把数据刷到磁盘，避免崩溃后读到半截。
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { fs.Write(bytes, 0, bytes.Length); fs.Flush(true); }
        }

        /// <summary>
        /// The new bytes go to a stage file first, so a failed write leaves destination untouched.
        /// File.Replace keeps the old content as previous, which is deleted only after the commit.
        /// </summary>
        internal static void AtomicWrite(string destination, byte[] bytes)
        {
            EnsureNoLinks(destination);
            string stage = TempSibling(destination, "file_stage");
            string previous = TempSibling(destination, "file_previous");
            bool committed = false;
            try
            {
                WriteFile(stage, bytes);
                if (File.Exists(destination)) File.Replace(stage, destination, previous);
                else File.Move(stage, destination);
                committed = true;
            }
            catch (Exception ex)
            {
                // If previous exists, the old content was moved aside, so it is put back and
                // whatever reached destination is parked as rejected. If that also fails, both
                // errors are raised together with the leftover paths; otherwise the original error
                // is rethrown.
                if (File.Exists(previous))
                {
                    string rejected = TempSibling(destination, "file_rejected");
                    try
                    {
                        if (File.Exists(destination)) File.Replace(previous, destination, rejected);
                        else File.Move(previous, destination);
                        TryDeleteFile(rejected);
                    }
                    catch (Exception rollback)
                    {
                        throw new IOException(
                            "文件提交与回滚均失败；恢复材料保留于 " + previous + " / " + rejected,
                            new AggregateException(ex, rollback));
                    }
                }
                throw;
            }
            finally { TryDeleteFile(stage); }
            if (committed) TryDeleteFile(previous);
        }

        /// <summary>
        /// Both trees are link-checked before anything moves. Directory.Move cannot cross volumes,
        /// so staged must be on the destination's volume. The old directory is deleted only after
        /// staged is in place.
        /// </summary>
        internal static void ReplaceDirectory(string staged, string destination)
        {
            EnsureTree(staged);
            EnsureNoLinks(destination);
            string previous = TempSibling(destination, "dir_previous");
            bool movedOriginal = false;
            bool committed = false;
            try
            {
                if (Directory.Exists(destination))
                {
                    EnsureTree(destination);
                    Directory.Move(destination, previous);
                    movedOriginal = true;
                }
                Directory.Move(staged, destination);
                committed = true;
            }
            catch (Exception ex)
            {
                // Only a moved original needs restoring. If moving it back fails, it remains under
                // the previous name given in the message.
                if (movedOriginal)
                {
                    try { Directory.Move(previous, destination); }
                    catch (Exception rollback)
                    {
                        throw new IOException(
                            "目录提交与回滚均失败；原件保留于 " + previous,
                            new AggregateException(ex, rollback));
                    }
                }
                throw;
            }
            if (committed && movedOriginal) TryDeleteDirectory(previous);
        }

        /// <summary>
        /// Cleanup failures are only logged, so a leftover temporary file never hides the result of
        /// the operation it followed.
        /// </summary>
        internal static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) { EnsureNoLinks(path); File.Delete(path); } }
            catch (Exception ex) { Log.Warn("暂存文件保留于 " + path + "：" + ex.Message); }
        }
        internal static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path)) { EnsureTree(path); Directory.Delete(path, true); }
            }
            catch (Exception ex) { Log.Warn("暂存目录保留于 " + path + "：" + ex.Message); }
        }

        internal static readonly object SyncRoot = new object();

        /// <summary>
        /// The constructor moves any existing file aside so the writer starts with an empty path.
        /// Commit keeps the new file and deletes the old one. Dispose without Commit removes the
        /// new output and moves the old file back, and it can throw when that rollback fails.
        /// </summary>
        internal sealed class FreshOutput : IDisposable
        {
            private readonly string _path;
            private readonly string _previous;
            private bool _finished;
            internal FreshOutput(string path)
            {
                _path = path; EnsureNoLinks(path);
                if (Directory.Exists(path)) throw new IOException("存档输出位置是目录：" + path);
                if (File.Exists(path))
                {
                    _previous = TempSibling(path, "save_previous");
                    File.Move(path, _previous);
                }
                if (File.Exists(path)) throw new IOException("无法确认存档输出位置已清空");
            }
            internal void Commit() { _finished = true; if (_previous != null) TryDeleteFile(_previous); }
            public void Dispose()
            {
                if (_finished) return;
                // New output is parked under a rejected name before the old file returns, because
                // File.Move will not overwrite.
                string rejected = TempSibling(_path, "save_rejected");
                bool movedRejected = false;
                try
                {
                    EnsureNoLinks(_path);
                    if (Directory.Exists(_path))
                        throw new IOException("新输出位置变成了目录");
                    if (File.Exists(_path))
                    {
                        File.Move(_path, rejected);
                        movedRejected = true;
                    }
                    if (_previous != null) File.Move(_previous, _path);
                    _finished = true;
                    TryDeleteFile(rejected);
                }
                catch (Exception ex)
                {
                    // Second attempt after a failed rollback: restore the previous file, parking
                    // new output first unless the path was refilled after parking. With no
                    // previous file, parked output returns to an empty path. Success still throws,
                    // so the caller learns the first rollback failed.
                    try
                    {
                        if (_previous != null && File.Exists(_previous))
                        {
                            if (File.Exists(_path))
                            {
                                if (!movedRejected)
                                {
                                    File.Move(_path, rejected);
                                    movedRejected = true;
                                }
                                else throw new IOException("输出位置被意外重新占用");
                            }
                            File.Move(_previous, _path);
                        }
                        else if (movedRejected && !File.Exists(_path) &&
                                 !Directory.Exists(_path)) File.Move(rejected, _path);
                    }
                    catch (Exception rollback)
                    {
                        throw new IOException(
                            "恢复 SaveGame 调用前的文件失败；恢复材料保留于 " +
                            (_previous ?? rejected) + " / " + rejected,
                            new AggregateException(ex, rollback));
                    }
                    throw new IOException("恢复 SaveGame 调用前的文件失败；新输出保留于 " + rejected, ex);
                }
            }
        }

        /// <summary>
        /// Uses 1024-based units with one decimal in the current culture: 1023 gives 1023B, 1536
        /// gives 1.5KB and 5242880 gives 5.0MB.
        /// </summary>
        public static string FormatBytes(long b)
        {
            if (b < 1024) return b + "B";
            if (b < 1024 * 1024) return (b / 1024.0).ToString("0.0") + "KB";
            return (b / 1024.0 / 1024.0).ToString("0.0") + "MB";
        }
        public static bool HasFile(string dir, string name)
        {
            // An invalid or null path counts as no file.
            try { return File.Exists(Path.Combine(dir, name)); } catch { return false; }
        }

        #endregion
    }
}
