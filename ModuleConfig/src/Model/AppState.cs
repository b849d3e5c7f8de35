/*
 * Reads and writes the relay's two settings files, alarm and event, in one folder under the
 * machine-wide application data directory, and packs both into a zip archive or unpacks an archive
 * over that folder. Loads fall back to fresh default objects on any failure. Saves return the
 * result of ModuleConfig.Save and then notify OnConfigChanged subscribers. Restore reports its
 * outcome, and Backup its failure, to the user by sending an MVVM Light DialogMessage, not through
 * a return value.
 */
namespace Module.Config.Model
{
    using Module.AvigilonService;
    using Module.Interface;
    using Module.Valvoro.Core;
    using System;
    using System.IO;
    using GalaSoft.MvvmLight.Messaging;
    using Pridavan.Utility;
    using Pridavan.Base.Logging;
    using Ionic.Zip;
    using System.Windows;

    public class AppState
    {
        /// <summary>
        /// Backing delegate for OnConfigChanged; both save methods invoke it after writing, whether
        /// or not the write succeeded.
        /// </summary>
        private Action m_onConfigChanged;

        public string AppFolder { get; private set; }

        public event Action OnConfigChanged
        {
            add { m_onConfigChanged += value; }
            remove { m_onConfigChanged -= value; }
        }

        public AppState()
        {
            var common_folder = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData);
            // Every path below combines this folder with a config type's ConfigFile name, so load,
            // save, backup and restore all point at the same two files.
            this.AppFolder = Path.Combine (common_folder, @"Alvaro\ValvoroServer");
        }

        #region read / write config files

        public AvigilonConfig LoadAlarmConfig()
        {
            try
            {
                // A throwaway instance is created only to read its ConfigFile name; any exception
                // while loading yields defaults, so a missing file and an unreadable one look the
                // same to callers.
                var configFile = Path.Combine(this.AppFolder, new AvigilonConfig().ConfigFile);
                return ModuleConfig.Load<AvigilonConfig>(configFile);
            }
            catch
            {
                return new AvigilonConfig();
            }
        }

        public bool SaveAlarmConfig(AvigilonConfig config)
        {
            var configFile = Path.Combine(this.AppFolder, new AvigilonConfig().ConfigFile);
            var ret = ModuleConfig.Save<AvigilonConfig>(configFile, config);
            // Subscribers are notified before ret is returned, even when ret reports failure.
            if (m_onConfigChanged != null) m_onConfigChanged();
            return ret;
        }

        public RedConfig LoadEventConfig()
        {
            try
            {
                var configFile = Path.Combine(this.AppFolder, new RedConfig().ConfigFile);
                return ModuleConfig.Load<RedConfig>(configFile);
            }
            catch
            {
                return new RedConfig();
            }
        }

        public bool SaveEventConfig(RedConfig config)
        {
            var configFile = Path.Combine(this.AppFolder, new RedConfig().ConfigFile);
            var ret = ModuleConfig.Save<RedConfig>(configFile, config);
            if (m_onConfigChanged != null) m_onConfigChanged();
            return ret;
        }

        public void BackupConfig(string backupFile)
        {
            // A null or empty path returns at once and writes no archive.
            if (string.IsNullOrEmpty(backupFile))
                return;
            using (var zip = new ZipFile())
            {
                try
                {
                    LOG.DEBUG("backupFile=" + backupFile);

                    var configFile = Path.Combine(this.AppFolder, new RedConfig().ConfigFile);
                    LOG.DEBUG("configEvent=" + configFile);
                    // The empty directory path puts the file at the root of the archive, which is
                    // where ExtractAll in RestoreConfig expects it so that it lands directly in
                    // AppFolder.
                    zip.AddFile(configFile, @"");

                    var configAlarmFile = Path.Combine(this.AppFolder, new AvigilonConfig().ConfigFile);
                    LOG.DEBUG("configAlarm=" + configAlarmFile);
                    zip.AddFile(configAlarmFile, @"");

                    zip.Save(backupFile);
                }
                catch (Exception ex)
                {
                    // Any failure, such as a missing settings file, is logged and shown to the
                    // user, since no archive was written.
                    LOG.WARN("BackupConfig - it is likely that one of the config files is missing", ex);
                    Messenger.Default.Send(new DialogMessage("Backup failure - one of the config files may be missing", null)
                    {
                        Button = MessageBoxButton.OK,
                        Caption = "Backing up config file",
                    });
                }
            }
        }

        public void RestoreConfig(string restoreFile)
        {
            var message = "Restore successful. Please close and reopen program.";
            if (string.IsNullOrEmpty(restoreFile))
            {
                // No file was chosen, so nothing is extracted and the dialog says so.
                message = "Restore failure - bad filename";
            }
            // A file that isn't a zip archive throws to the caller instead of producing a dialog.
            else if (!ZipFile.IsZipFile(restoreFile))
            {
                throw new Exception("Invalid zip file");
            }
            else
            {
                using (var zip = new ZipFile(restoreFile))
                {
                    try
                    {
                        // Entries are written into AppFolder under their stored names, replacing
                        // existing files, so an archive from BackupConfig replaces both settings
                        // files.
                        zip.ExtractAll(this.AppFolder, ExtractExistingFileAction.OverwriteSilently);
                    }
                    catch (Exception ex)
                    {
                        LOG.WARN("RestoreConfig", ex);
                        message = "Restore failure - please try again";
                    }
                }
            }

            // The dialog is sent on success, on a missing file name and on extraction failure;
            // OnConfigChanged is not raised here, and the message asks the user to reopen the
            // program instead.
            var dm = new DialogMessage(
                                message,
                                null)
            {
                Button = MessageBoxButton.OK,
                Caption = "Restoring config file",
            };

            Messenger.Default.Send(dm);
        }
        #endregion
    }
}
