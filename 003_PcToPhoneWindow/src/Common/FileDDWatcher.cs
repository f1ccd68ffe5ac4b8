using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;

namespace PcToPhoneWindow.Common
{
    /// <summary>
    /// Finds where the user drops a file dragged out of the program (a phone file from the file
    /// manager, or a file the phone offers) before the file exists on the PC: a placeholder with
    /// the file's name is dragged to Explorer, and the folder it lands in is the answer.
    /// </summary>
    public class FileDDWatcher
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Time allowed, after the drop, for the target to write the placeholder.
        /// </summary>
        private const int LandTimeoutMs = 3000;

        public static FileDDWatcher Instance { get; } = new FileDDWatcher();

        private FileDDWatcher()
        {
        }

        /// <summary>
        /// Runs the drag of a placeholder named fileNameNoExt (with the left button still held) and
        /// returns the full path the placeholder landed at, or null when it was dropped where no
        /// file is written, or the drag was cancelled. The placeholder itself is removed again.
        /// isNotDropDirs tells that the selection holds folders, which the caller leaves out of
        /// the transfer; the drop is watched the same way.
        /// </summary>
        public string GetFileDrop(string fileNameNoExt, bool isNotDropDirs)
        {
            string tempDir = Path.Combine(Path.GetTempPath(), "ZalreFenDrag", Guid.NewGuid().ToString("N"));
            string markName = fileNameNoExt;
            string mark = Path.Combine(tempDir, markName);
            string landed = null;
            var watchers = new List<FileSystemWatcher>();
            var landedEvent = new ManualResetEvent(false);
            try
            {
                Directory.CreateDirectory(tempDir);
                File.WriteAllBytes(mark, new byte[0]);

                FileSystemEventHandler onLanded = (s, e) =>
                {
                    if (e.FullPath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    landed = e.FullPath;
                    landedEvent.Set();
                };
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    if ((drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable) || !drive.IsReady)
                    {
                        continue;
                    }
                    try
                    {
                        var watcher = new FileSystemWatcher(drive.RootDirectory.FullName, markName)
                        {
                            IncludeSubdirectories = true,
                            NotifyFilter = NotifyFilters.FileName,
                            InternalBufferSize = 64 * 1024
                        };
                        watcher.Created += onLanded;
                        watcher.Renamed += (s, e) => onLanded(s, e);
                        watcher.EnableRaisingEvents = true;
                        watchers.Add(watcher);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"FileDDWatcher: {drive.Name} not watched: {ex.Message}");
                    }
                }

                var data = new DataObject(DataFormats.FileDrop, new[] { mark });
                DragDropEffects effect = DragDrop.DoDragDrop(Application.Current.MainWindow, data, DragDropEffects.Move | DragDropEffects.Copy);
                _logger.Info($"FileDDWatcher: drop effect {effect}, folders in selection {isNotDropDirs}");
                if (effect == DragDropEffects.None)
                {
                    return null;
                }

                landedEvent.WaitOne(LandTimeoutMs);
                if (landed != null)
                {
                    try
                    {
                        File.Delete(landed);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn($"FileDDWatcher: placeholder {landed} stays: {ex.Message}");
                    }
                }
                return landed;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return null;
            }
            finally
            {
                foreach (var watcher in watchers)
                {
                    watcher.Dispose();
                }
                landedEvent.Dispose();
                try
                {
                    Directory.Delete(tempDir, true);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
