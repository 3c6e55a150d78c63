/*
 * Holds the editable program settings shown in the settings window. The constructor and Discard
 * load each value through SettingsReadController; every editable setter marks SettingsHaveChanged,
 * so both clear the flag once loading is done. Save pushes the values to the service through
 * DsaClient, switches the UI culture when the chosen language resolves to a different culture, and
 * closes the settings window. The commands are created once on first read and route to Save,
 * Discard or the directory picker. The Displayed* properties hold shortened forms of the two
 * directories, produced by GetDisplayedDirectory.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DSACommunicationServiceProxy;
using DSASharedCore;
using DSASharedCore.Controllers.Computer;
using DSASharedCore.Controllers.Network;
using DSASharedCore.Helpers;
using WPFLocalizeExtension.Engine;

namespace DSATray.ViewModels
{
    /// <summary>
    /// The strings passed to RaisePropertyChanged must match the property names exactly for bound
    /// controls to refresh.
    /// </summary>
    public class ProgramSettingsVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by both directory commands; GetDirectory receives the current path as its
        /// starting point.
        /// </summary>
        private readonly DirectorySelector _directorySelector;
        private ObservableCollection<Language> _languageOptions;
        private ObservableCollection<SourceEnvironment> _environmentOptions;
        /// <summary>
        /// True once any editable setting has been assigned since the last load or save; the
        /// Displayed* properties never affect it.
        /// </summary>
        private bool _settingsHaveChanged;
        private string _logDirectory;
        private string _displayedLogDirectory;
        private string _downloadDirectory;
        private string _displayedDownloadDirectory;
        private int _concurrentDownloads;
        private int _scanFrequency;
        private LanguageSetting _language;
        /// <summary>
        /// The proxy enum is spelled out in full to keep it apart from the SourceEnvironment items
        /// listed in EnvironmentOptions.
        /// </summary>
        private DSACommunicationServiceProxy.SourceEnvironment _sourceEnvironment;
        private bool _overrideIntelDetection;
        private RelayCommand _saveCommand;
        private RelayCommand _changeLogDirectoryCommand;
        private RelayCommand _changeDownloadDirectoryCommand;
        private RelayCommand _discardCommand;

        public ProgramSettingsVm()
        {
            _directorySelector = new DirectorySelector();

            // Each assignment below goes through a setter that sets SettingsHaveChanged, which is
            // why the flag is reset at the end of the constructor.
            var readController = new SettingsReadController();
            LogDirectory = readController.GetLogDirectory();
            DownloadDirectory = readController.GetDownloadDirectory();
            // Stored values are cast to this view model's types; ScanFrequency is kept as an int
            // and cast back to AutoCheckScanFrequency when saving.
            Language = (LanguageSetting)readController.GetLanguageSetting();
            ConcurrentDownloads = readController.GetConcurrentDownloads();
            ScanFrequency = (int)readController.GetAutoCheckScanFrequency();
            SourceEnvironment = (DSACommunicationServiceProxy.SourceEnvironment)readController.GetSourceEnvironment();
            OverrideIntelDetection = readController.GetOverrideIntelDetection();

            // The stored download directory is replaced by whatever
            // DownloadController.GetDownloadDirectory returns for it, before it is shown or saved.
            DownloadDirectory = DownloadController.GetDownloadDirectory(DownloadDirectory);

            // Display strings are computed only after the final directories are known; both
            // directories must be non-null, because GetDisplayedDirectory reads their Length.
            DisplayedDownloadDirectory = GetDisplayedDirectory(DownloadDirectory);
            DisplayedLogDirectory = GetDisplayedDirectory(LogDirectory);

            SettingsHaveChanged = false;
        }

        /// <summary>
        /// Raises a change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool SettingsHaveChanged
        {
            get
            {
                return _settingsHaveChanged;
            }
            set
            {
                _settingsHaveChanged = value;
                RaisePropertyChanged("SettingsHaveChanged");
            }
        }

        public string LogDirectory
        {
            get
            {
                return _logDirectory;
            }
            set
            {
                _logDirectory = value;
                // Every editable setter flags a change without comparing against the old value, so
                // assigning the same value again still marks the settings as changed.
                SettingsHaveChanged = true;
                RaisePropertyChanged("LogDirectory");
            }
        }

        /// <summary>
        /// Display-only text; changing it does not mark the settings as changed.
        /// </summary>
        public string DisplayedLogDirectory
        {
            get
            {
                return _displayedLogDirectory;
            }
            set
            {
                _displayedLogDirectory = value;
                RaisePropertyChanged("DisplayedLogDirectory");
            }
        }

        public string DownloadDirectory
        {
            get
            {
                return _downloadDirectory;
            }
            set
            {
                _downloadDirectory = value;
                SettingsHaveChanged = true;
                RaisePropertyChanged("DownloadDirectory");
            }
        }

        public string DisplayedDownloadDirectory
        {
            get
            {
                return _displayedDownloadDirectory;
            }
            set
            {
                _displayedDownloadDirectory = value;
                RaisePropertyChanged("DisplayedDownloadDirectory");
            }
        }

        public int ConcurrentDownloads
        {
            get
            {
                return _concurrentDownloads;
            }
            set
            {
                _concurrentDownloads = value;
                SettingsHaveChanged = true;
                RaisePropertyChanged("ConcurrentDownloads");
            }
        }

        public int ScanFrequency
        {
            get
            {
                return _scanFrequency;
            }
            set
            {
                _scanFrequency = value;
                SettingsHaveChanged = true;
                RaisePropertyChanged("ScanFrequency");
            }
        }

        public LanguageSetting Language
        {
            get
            {
                return _language;
            }
            set
            {
                _language = value;
                SettingsHaveChanged = true;
                RaisePropertyChanged("Language");
            }
        }

        public DSACommunicationServiceProxy.SourceEnvironment SourceEnvironment
        {
            get
            {
                return _sourceEnvironment;
            }
            set
            {
                _sourceEnvironment = value;
                SettingsHaveChanged = true;
                RaisePropertyChanged("SourceEnvironment");
            }
        }

        public bool OverrideIntelDetection
        {
            get
            {
                return _overrideIntelDetection;
            }
            set
            {
                _overrideIntelDetection = value;
                SettingsHaveChanged = true;
                RaisePropertyChanged("OverrideIntelDetection");
            }
        }

        public ObservableCollection<Language> LanguageOptions
        {
            get
            {
                // Built once on first read and reused afterwards. The first entry stands for no
                // explicit language and shows the default dropdown text; when it is chosen, Save
                // resolves the culture using the application's SystemCulture.
                return _languageOptions ?? (_languageOptions = new ObservableCollection<Language>()
                {
                    new Language() {Name = "unset", LanguageEnum=LanguageSetting.unset, NativeName = Resources.Resources.Settings_DropdownDefaultText},
                    new Language(){Name = "en", LanguageEnum = LanguageSetting.en, NativeName = "English"},
                    new Language(){Name = "fr", LanguageEnum = LanguageSetting.fr, NativeName = "Français"},
                    new Language(){Name = "de", LanguageEnum = LanguageSetting.de, NativeName = "Deutsch"},
                    new Language(){Name = "es", LanguageEnum = LanguageSetting.es, NativeName = "Español"},
                    new Language(){Name = "it", LanguageEnum = LanguageSetting.it, NativeName = "Italiano"},
                    new Language(){Name = "pt-BR", LanguageEnum = LanguageSetting.pt_br, NativeName = "Português (Brasil)"},
                    new Language(){Name = "ko", LanguageEnum = LanguageSetting.ko, NativeName = "한국어"},
                    new Language(){Name = "ja", LanguageEnum = LanguageSetting.ja, NativeName = "日本語"},
                    new Language(){Name = "ru", LanguageEnum = LanguageSetting.ru, NativeName = "Pусский"},
                    new Language(){Name = "zh-CN", LanguageEnum = LanguageSetting.zh_cn, NativeName = "简体中文"},
                    new Language(){Name = "zh-TW", LanguageEnum = LanguageSetting.zh_tw, NativeName = "繁體中文"}
                });
            }
        }
        public ObservableCollection<SourceEnvironment> EnvironmentOptions
        {
            get
            {
                if (_environmentOptions != null)
                {
                    return _environmentOptions;
                }
                // Prod and Beta are always offered; Dev is appended only when Common.IsDevBuild is
                // true, and the list is cached so this check runs only on the first read.
                _environmentOptions = new ObservableCollection<SourceEnvironment>()
                {
                    new SourceEnvironment(){EnvironmentEnum = DSACommunicationServiceProxy.SourceEnvironment.Prod},
                    new SourceEnvironment(){EnvironmentEnum = DSACommunicationServiceProxy.SourceEnvironment.Beta},
                };
                if (DSASharedCore.Helpers.Common.IsDevBuild())
                {
                    _environmentOptions.Add(new SourceEnvironment(){EnvironmentEnum = DSACommunicationServiceProxy.SourceEnvironment.Dev});
                }
                return _environmentOptions;
            }
        }

        public void Save ()
        {
            try
            {
                // The client is disposed when the block ends, after all seven settings have been
                // sent.
                using (var serviceClient = new DsaClient())
                {
                    serviceClient.SetLogDirectorySetting(LogDirectory);
                    serviceClient.SetDownloadDirectorySetting(DownloadDirectory);
                    serviceClient.SetLanguageSetting(Language);
                    serviceClient.SetConcurrentDownloadsSetting(ConcurrentDownloads);
                    serviceClient.SetAutoCheckScanFrequencySetting((AutoCheckScanFrequency)ScanFrequency);
                    serviceClient.SetSourceEnvironmentSetting(SourceEnvironment);
                    serviceClient.SetOverrideIntelDetectionSetting(OverrideIntelDetection);
                }

                // The culture name comes from the language choice, with a different fallback
                // argument: the app's SystemCulture when the language is unset, the current UI
                // culture name otherwise.
                string localizationSetting = Language == LanguageSetting.unset
                    ? DsaSharedCore.Localization.GetCultureFromLanguageSetting((DSASharedCore.Models.LanguageSetting)Language, ((App) Application.Current).SystemCulture)
                    : DsaSharedCore.Localization.GetCultureFromLanguageSetting((DSASharedCore.Models.LanguageSetting)Language, System.Globalization.CultureInfo.CurrentUICulture.Name);

                // Culture work happens only when the resolved name differs from the app's
                // CultureSetting, so saving other settings leaves localization untouched.
                if (((App)Application.Current).CultureSetting != localizationSetting)
                {
                    // Cached culture data is cleared before LocalizeDictionary switches culture;
                    // the stored CultureSetting and the tray context menu are then updated to
                    // match.
                    CultureInfo.CurrentCulture.ClearCachedData();
                    LocalizeDictionary.Instance.Culture = System.Globalization.CultureInfo.GetCultureInfo(localizationSetting);
                    ((App)Application.Current).CultureSetting = localizationSetting;
                    ((App)Application.Current).UpdateContextMenu();
                }
                // Cleared only after the service calls and any culture switch have succeeded.
                SettingsHaveChanged = false;

                // First requires an open SettingsScreen; with none open it throws, and the catch
                // below reports that as a save failure.
                Application.Current.Windows.OfType<SettingsScreen>().First().Close();
            }
            catch(Exception ex)
            {
                // Any failure, from the service calls, the culture switch or closing the window,
                // is logged and shown as one generic save-failure message.
                DsaSharedCore.Logging.TraceError(ex, GetType(), "", "Save");
                MessageBox.Show(Resources.Resources.Settings_SaveFailure);
            }
        }

        /// <summary>
        /// Reloads every setting the same way the constructor does, which drops unsaved edits;
        /// unlike Save, it leaves the window open.
        /// </summary>
        private void Discard()
        {
            try
            {
                var readController = new SettingsReadController();
                LogDirectory = readController.GetLogDirectory();
                DownloadDirectory = readController.GetDownloadDirectory();
                Language = (LanguageSetting)readController.GetLanguageSetting();
                ConcurrentDownloads = readController.GetConcurrentDownloads();
                ScanFrequency = (int)readController.GetAutoCheckScanFrequency();
                SourceEnvironment = (DSACommunicationServiceProxy.SourceEnvironment)readController.GetSourceEnvironment();
                OverrideIntelDetection = readController.GetOverrideIntelDetection();

                DownloadDirectory = DownloadController.GetDownloadDirectory(DownloadDirectory);

                DisplayedDownloadDirectory = GetDisplayedDirectory(DownloadDirectory);
                DisplayedLogDirectory = GetDisplayedDirectory(LogDirectory);

                SettingsHaveChanged = false;
            }
            catch(Exception ex)
            {
                DsaSharedCore.Logging.TraceError(ex, GetType(), "", "Discard");
                MessageBox.Show(Resources.Resources.Settings_DiscardFailure);
            }
        }

        /// <summary>
        /// Created on first read and cached, so bindings always see the same command instance.
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                return _saveCommand ?? (_saveCommand = new RelayCommand(param =>
                {
                    Save();
                }));
            }
        }

        public ICommand ChangeLogDirectoryCommand
        {
            get
            {
                return _changeLogDirectoryCommand ?? (_changeLogDirectoryCommand = new RelayCommand(param =>
                {
                    // The picker starts from the current log directory; a null or blank result
                    // leaves both the setting and its display text unchanged.
                    string directory = _directorySelector.GetDirectory(LogDirectory);

                    if (string.IsNullOrWhiteSpace(directory))
                    {
                        return;
                    }

                    LogDirectory = directory;
                    // The display text is refreshed here because the LogDirectory setter does not
                    // update DisplayedLogDirectory itself.
                    DisplayedLogDirectory = GetDisplayedDirectory(directory);
                }));
            }
        }

        public ICommand ChangeDownloadDirectoryCommand
        {
            get
            {
                return _changeDownloadDirectoryCommand ?? (_changeDownloadDirectoryCommand = new RelayCommand(param =>
                {
                    // Same flow as the log directory command: a null or blank result changes
                    // nothing, otherwise both the setting and its display text are updated.
                    string directory = _directorySelector.GetDirectory(DownloadDirectory);

                    if (string.IsNullOrWhiteSpace(directory))
                    {
                        return;
                    }

                    DownloadDirectory = directory;
                    DisplayedDownloadDirectory = GetDisplayedDirectory(directory);
                }));
            }
        }

        public ICommand DiscardCommand
        {
            get
            {
                return _discardCommand ?? (_discardCommand = new RelayCommand(param =>
                {
                    Discard();
                }));
            }
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Paths of 60 characters or fewer are returned unchanged. Longer ones are split on the
        /// directory separator and only the first and last segments are kept, joined by
        /// Path.Combine around "..."; a 75-character path Data\...\Downloads with many folders in
        /// between becomes Data\...\Downloads. A trailing separator leaves the last segment empty,
        /// so the result then ends at "...".
        /// </summary>
        private string GetDisplayedDirectory(string directory)
        {
            if (directory.Length <= 60)
            {
                return directory;
            }
            string[] splitPath = directory.Split(Path.DirectorySeparatorChar);

            return Path.Combine(splitPath.First(),"...", splitPath.Last());
        }
    }
}
