/*
 * Runs a step-by-step wizard that reads the stored update settings from a server service and lets
 * the user choose how updates arrive: online weekly or daily, POP3 or IMAP mail, or a folder that
 * another mail program fills. The user can test the entered credentials or folder, read a summary
 * of stored against new values, and save. Loading starts in the constructor through LoadData and
 * TryLoadData; until it succeeds the method selection stays hidden, and _settingsLoadFailed stops
 * method changes and saving. FinalizeCredentials copies the bound credential fields into
 * EmailUpdatesSettings before every test, summary and save. Tests capture _testGeneration, so
 * ClearTestResult voids any result still on its way.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.EmailUpdates;
using Guardian.Clients.GuardianServerService.Models.Tools;
using Guardian.Commands;
using Guardian.Helpers;
using Guardian.Models.Settings;
using Guardian.Models.Updates;
using Guardian.Services.Interfaces;
using Guardian.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Guardian.Modals.EmailUpdates.ViewModel
{
    public class EmailUpdatesModalViewModel : ViewModelBase
    {
        #region Variable
        private readonly IEmailUpdateService _emailUpdateService;
        /// <summary>
        /// Working copy of the settings that the pages bind to and that SubmitAVDetails sends.
        /// Writing this field directly raises no change notification; the EmailUpdatesSettings
        /// property does that.
        /// </summary>
        public EmailUpdatesSettings _emailUpdateSettings;
        private string _loadErrorMessage = string.Empty;
        private Visibility _loadErrorVisibility = Visibility.Collapsed;
        /// <summary>
        /// Set only by MarkSettingsLoadFailed and cleared by MarkSettingsLoading and
        /// MarkSettingsLoaded. While it is true, RadioButtonEvent returns at once and
        /// SubmitAVDetails refuses to save.
        /// </summary>
        private bool _settingsLoadFailed;

        /// <summary>
        /// The license type set by a test as soon as it succeeds.
        /// Entry does not allow online updates, so the method
        /// lists and the default follow this value even before anything is saved.
        /// Null while no test has succeeded yet: then the license service decides.
        /// </summary>
        private LicenseTypeEnum? _testedLicenseType;

        /// <summary>
        /// The settings as loaded from the client, before any change in this wizard run.
        /// Null when nothing was configured yet.
        /// </summary>
        private EmailUpdatesSettings _storedSettings;

        private Visibility _loadStatusVisibility = Visibility.Collapsed;
        private string _loadStatusMessage = string.Empty;
        private Visibility _retryLoadVisibility = Visibility.Collapsed;
        private Visibility _methodSelectionVisibility;
        /// <summary>
        /// Zero-based index of the shown tab. TestStep is 3, RefreshTabItems acts when it reads 3,
        /// 4 or 5, and BackTab treats TestStep + 2, which is 5, as the last tab.
        /// </summary>
        public int _activeTab;
        public Visibility _clientStateCheckBoxVisibility;
        private string _username;
        private string _password;
        /// <summary>
        /// The mailbox set shared by POP3 and IMAP. It is held here while the download set is on
        /// show in Username and Password, and the reverse holds for _downloadCredentials.
        /// </summary>
        private (string Username, string Password) _mailboxCredentials;
        private (string Username, string Password) _downloadCredentials;
        /// <summary>
        /// Which set Username and Password show at the moment. None means neither set is on show,
        /// so the next ShowCredentialsOfSelectedMethod stores nothing from the bound fields before
        /// it puts a set on show.
        /// </summary>
        private CredentialRole _credentialRole = CredentialRole.None;
        private enum CredentialRole { None, Mailbox, Download }
        private bool _enableIgnoreProxy;
        private string _smtpUsername;
        private string _smtpPassword;
        public string _updateMethodHeader;
        public string _settingsServerHeader;
        /// <summary>
        /// Two-element arrays such as { 3, 1 } or { 1, 1 }, set per method in RadioButtonEvent and
        /// SetInitialLayoutValueSettings and handed to the view unchanged.
        /// </summary>
        public int[] _credentialsGridLocation;
        public int[] _smtpGridLocation;
        public int _additionalSmtpSettingsLocation;
        public int _additionalClientStateSendSettingsLocation;
        public Visibility _smtpVisibility;
        public Visibility _credentialsVisibility;
        public Visibility _noAdditionalSettingsVisibility;
        public Visibility _additionalSettingsVisibility;
        public Visibility _AdditionalSettingsSmtpVisibility;
        public Visibility _additionalSettingsClientStateSendVisibility;
        public Visibility _externalMailSettingsVisibility;
        public string _validationFirstGroupHeader;
        public int _smtpTab4Location;
        public Visibility _smtpTab4Visibility;
        public Visibility _smtpTab4MailExportVisibility;
        public string _testEmailForSend;
        public string _validateStatusLabel;
        public string _sendingTestEmailStatusLabel;
        public string _statusResultTextBox;
        private string _testDetailsCopyStatus = string.Empty;
        private string _stepErrorMessage = string.Empty;
        private string _testErrorDetails;
        private bool _isTestDetailsShown;
        public string _saveErrorMessage = string.Empty;
        private bool _isValidating;
        private bool _isSendingTestEmail;
        /// <summary>
        /// Rows of the summary tab. LoadSummarySettingsGridData replaces the whole collection
        /// through the SummarySettings property rather than clearing this one.
        /// </summary>
        public ObservableCollection<SummarySetting> _summarySetting = new ObservableCollection<SummarySetting>();
        /// <summary>
        /// The index of the Test and send tab.
        /// </summary>
        private const int TestStep = 3;

        /// <summary>
        /// The pages a server loses on the Entry license.
        /// </summary>
        private const string EntryLosesPages = "Network discovery, Firewall, Awareness and Security news";
        /// <summary>
        /// Starts Hidden and is shown only after a successful online test that reports the Entry
        /// license; ClearTestResult hides it again.
        /// </summary>
        public Visibility _onlineMethodsVisibility = Visibility.Hidden;

        /// <summary>
        /// True while the wizard holds on a step, so the Next press that was refused does not move on.
        /// </summary>
        private bool _stepBlocked;

        /// <summary>
        /// Counts the tests. A test which finishes while the server has been answering for an older
        /// method must not show its result on top of a newer one.
        /// </summary>
        private int _testGeneration;

        /// <summary>
        /// A test asked for again while one ran: taken as soon as the running one is over.
        /// </summary>
        private bool _testRequestedWhileRunning;

        /// <summary>
        /// The generation a test requested for while one ran was asked for in, so a test asked for and
        /// forgotten before it starts is not taken by a run of a generation it wasn't asked for in.
        /// </summary>
        private int _requestedForGeneration;

        /// <summary>
        /// Set as soon as the wizard has closed, so a late test result starts no further test.
        /// </summary>
        private bool _closed;

        /// <summary>
        /// The message shown when a step is left while a test is still running.
        /// </summary>
        private const string TestStillRunningMessage = "The test is still running. Wait for the result.";
        #endregion

        #region Properties
        #region Commands

        /// <summary>
        /// Each command is created once in the constructor, and the constructor shows which method
        /// each one runs.
        /// </summary>
        public ICommand CloseCommand { get; }
        public ICommand MoveToPreviousTabCommand { get; }
        public ICommand RadioButtonCommand { get; }
        public ICommand SendDetailsButtonCommand { get; }
        public ICommand ValidateButtonCommand { get; }
        public ICommand SendTestEmailButtonCommand { get; }
        public ICommand MoveToNextTabCommand { get; }
        public ICommand ClientEnableSmtpClientSendCheckboxCommand { get; }
        public ICommand RetryLoadCommand { get; }
        public ICommand ToggleTestDetailsCommand { get; }
        public ICommand CopyTestDetailsCommand { get; }
        #endregion
        #region SettingsProperty

        /// <summary>
        /// The setter also raises the three derived properties, because their getters read
        /// UpdateMethodType from the object assigned here.
        /// </summary>
        public EmailUpdatesSettings EmailUpdatesSettings
        {
            get { return _emailUpdateSettings; }
            set
            {
                // Assigning null is allowed: MarkSettingsLoadFailed does so, and every derived
                // getter below then yields false or Collapsed.
                _emailUpdateSettings = value;
                OnPropertyChanged("EmailUpdatesSettings");
                OnPropertyChanged("IsOnlineMethodSelected");
                OnPropertyChanged("IdentificationVisibility");
                OnPropertyChanged("IgnoreProxyVisibility");
            }
        }
        /// <summary>
        /// True only for Weekly or Daily. With null settings both comparisons are against null and
        /// give false, so neither this nor IsMailMethodSelected holds.
        /// </summary>
        public bool IsOnlineMethodSelected => EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Weekly || EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Daily;
        /// <summary>
        /// Counts the folder method, ExternalMailClient, as a mail method together with POP3 and
        /// IMAP. This decides the identification fields, the summary's vessel rows and the license
        /// warning.
        /// </summary>
        public bool IsMailMethodSelected => EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Pop3
                                           || EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.IMAP
                                           || EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.ExternalMailClient;
        public Visibility IdentificationVisibility => IsMailMethodSelected ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IgnoreProxyVisibility => IsOnlineMethodSelected ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Tells the bindings that the update method changed inside the settings object.
        /// </summary>
        private void NotifyUpdateMethodChanged()
        {
            // Needed because RadioButtonEvent changes UpdateMethodType inside the same settings
            // object, and the EmailUpdatesSettings setter never runs for that change.
            OnPropertyChanged("EmailUpdatesSettings");
            OnPropertyChanged("IsOnlineMethodSelected");
            OnPropertyChanged("IdentificationVisibility");
            OnPropertyChanged("IgnoreProxyVisibility");
        }
        public string LoadErrorMessage
        {
            get { return _loadErrorMessage; }
            set
            {
                _loadErrorMessage = value;
                OnPropertyChanged("LoadErrorMessage");
            }
        }
        public Visibility LoadErrorVisibility
        {
            get { return _loadErrorVisibility; }
            set
            {
                _loadErrorVisibility = value;
                OnPropertyChanged("LoadErrorVisibility");
            }
        }
        /// <summary>
        /// Gates the whole method selection. Only MarkSettingsLoaded makes it Visible, so nothing
        /// can be chosen before a load succeeds.
        /// </summary>
        public Visibility MethodSelectionVisibility
        {
            get { return _methodSelectionVisibility; }
            set
            {
                _methodSelectionVisibility = value;
                OnPropertyChanged("MethodSelectionVisibility");
            }
        }
        public Visibility LoadStatusVisibility
        {
            get { return _loadStatusVisibility; }
            set
            {
                _loadStatusVisibility = value;
                OnPropertyChanged("LoadStatusVisibility");
            }
        }
        public string LoadStatusMessage
        {
            get { return _loadStatusMessage; }
            set
            {
                _loadStatusMessage = value;
                OnPropertyChanged("LoadStatusMessage");
            }
        }
        public Visibility RetryLoadVisibility
        {
            get { return _retryLoadVisibility; }
            set
            {
                _retryLoadVisibility = value;
                OnPropertyChanged("RetryLoadVisibility");
            }
        }
        /// <summary>
        /// Shown while the settings are loaded. Nothing in the wizard may be usable before
        /// they are, because the configuration is shown in it.
        /// </summary>
        private void MarkSettingsLoading()
        {
            // Each attempt, Retry included, starts with the flag cleared. MarkSettingsLoadFailed
            // sets it again if this attempt fails as well.
            _settingsLoadFailed = false;
            MethodSelectionVisibility = Visibility.Collapsed;
            // Hidden rather than Collapsed, so the checkbox keeps its place in the layout while it
            // is not shown.
            ClientStateCheckBoxVisibility = Visibility.Hidden;
            LoadErrorVisibility = Visibility.Collapsed;
            RetryLoadVisibility = Visibility.Collapsed;
            LoadStatusMessage = "Loading the current settings from the server...";
            LoadStatusVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Settings are loaded: the wizard may be used now.
        /// </summary>
        private void MarkSettingsLoaded()
        {
            // Runs last in TryLoadData, after the layout, credentials and summary are filled, so
            // the pages never appear half filled.
            _settingsLoadFailed = false;
            LoadStatusVisibility = Visibility.Collapsed;
            LoadErrorVisibility = Visibility.Collapsed;
            RetryLoadVisibility = Visibility.Collapsed;
            MethodSelectionVisibility = Visibility.Visible;
        }

        /// <summary>
        /// The settings could not be read from the server. Saving from here would be sending
        /// the empty programmed defaults as the configuration to apply, so the wizard stays
        /// unusable until the settings can be loaded.
        /// </summary>
        private void MarkSettingsLoadFailed()
        {
            // The flag is set before the settings are cleared. SubmitAVDetails checks the flag
            // first and then null, so a save attempt reports the load failure rather than missing
            // settings.
            _settingsLoadFailed = true;
            // Clearing the settings removes any values left from an earlier successful load, so
            // nothing stale stays on the pages.
            EmailUpdatesSettings = null;
            MethodSelectionVisibility = Visibility.Collapsed;
            ClientStateCheckBoxVisibility = Visibility.Hidden;
            LoadStatusVisibility = Visibility.Collapsed;
            LoadErrorMessage = "The current settings could not be loaded from the server. Nothing can be changed or saved in this state. Check that the server service is running and use Retry, or close this window and open the wizard again.";
            LoadErrorVisibility = Visibility.Visible;
            RetryLoadVisibility = Visibility.Visible;
        }

        /// <summary>
        /// The setter does no range check. BackTab keeps the value at zero or above, and the save
        /// path sets 4 directly.
        /// </summary>
        public int ActiveTab
        {
            get { return _activeTab; }
            set
            {
                _activeTab = value;
                OnPropertyChanged("ActiveTab");
            }
        }

        public Visibility ClientStateCheckBoxVisibility
        {
            get { return _clientStateCheckBoxVisibility; }
            set
            {
                _clientStateCheckBoxVisibility = value;
                OnPropertyChanged("ClientStateCheckBoxVisibility");
            }
        }

        // The bound Username/Password show the stored, filled in credentials of the selected method.
        public string Username
        {
            // Only this class reads the value back, through FinalizeCredentials and
            // ShowCredentialsOfSelectedMethod, and the latter reads the field directly.
            private get { return _username; }
            set
            {
                _username = value;
                OnPropertyChanged("Username");
            }
        }

        public string Password
        {
            private get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged("Password");
            }
        }

        /// <summary>
        /// POP3 and IMAP share the mailbox set, and Daily and Weekly share the download set.
        /// ExternalMailClient and a null method map to None, because those methods show neither
        /// set.
        /// </summary>
        private static CredentialRole RoleOf(UpdateSettings? method)
        {
            return method switch
            {
                UpdateSettings.Pop3 or UpdateSettings.IMAP => CredentialRole.Mailbox,
                UpdateSettings.Daily or UpdateSettings.Weekly => CredentialRole.Download,
                _ => CredentialRole.None
            };
        }

        /// <summary>
        /// Swaps Username/Password between the mailbox and the download credentials when the
        /// selected method needs the other set. The stored settings keep both sets, so the
        /// user sees the filled in credentials of the method he selects and nothing fills up
        /// when a switch stays within the same role, like POP3 and IMAP, which share the mailbox.
        /// </summary>
        private void ShowCredentialsOfSelectedMethod()
        {
            // Example: loaded as POP3 with a mailbox set (a, b), the role is Mailbox and the
            // fields show a and b. A switch to Weekly stores the bound pair into
            // _mailboxCredentials and shows the download set. A switch to IMAP then stores the
            // download pair and brings back (a, b), and a switch from POP3 to IMAP returns here at
            // once.
            var role = RoleOf(EmailUpdatesSettings?.UpdateMethodType);
            if (role == _credentialRole) return;

            // Keep the set on show when it gets hidden.
            if (_credentialRole == CredentialRole.Mailbox) _mailboxCredentials = (_username, _password);
            // Only the role that is leaving is saved. When the old role is None, the bound fields
            // belong to no set and are dropped.
            if (_credentialRole == CredentialRole.Download) _downloadCredentials = (_username, _password);

            _credentialRole = role;
            // Switching to ExternalMailClient leaves Username and Password as they were. The next
            // switch to POP3 or IMAP then shows a stored set, because the role is None and nothing
            // is saved first.
            if (role == CredentialRole.None) return;

            var shown = role == CredentialRole.Mailbox ? _mailboxCredentials : _downloadCredentials;
            Username = shown.Username;
            Password = shown.Password;
        }
        /// <summary>
        /// FinalizeCredentials writes this only into the download credentials, so it affects only
        /// the online methods. LoadCredentials sets it from the stored download credentials.
        /// </summary>
        public bool EnableIgnoreProxy
        {
            private get { return _enableIgnoreProxy; }
            set
            {
                _enableIgnoreProxy = value;
                OnPropertyChanged("EnableIgnoreProxy");
            }
        }

        /// <summary>
        /// FinalizeCredentials copies the SMTP pair into the settings only while
        /// IsRequiredSmtpAuthentication is true; otherwise the SMTP credentials are set to null.
        /// </summary>
        public string SmtpUsername
        {
            private get { return _smtpUsername; }
            set
            {
                _smtpUsername = value;
                OnPropertyChanged("SmtpUsername");
            }
        }

        public string SmtpPassword
        {
            private get { return _smtpPassword; }
            set
            {
                _smtpPassword = value;
                OnPropertyChanged("SmtpPassword");
            }
        }

        public string UpdateMethodHeader
        {
            get { return _updateMethodHeader; }
            set
            {
                _updateMethodHeader = value;
                OnPropertyChanged("UpdateMethodHeader");
            }
        }

        public string SettingsServerHeader
        {
            get { return _settingsServerHeader; }
            set
            {
                _settingsServerHeader = value;
                OnPropertyChanged("SettingsServerHeader");
            }
        }

        /// <summary>
        /// Written only from the per-method layouts. The ExternalMailClient layout in
        /// SetInitialLayoutValueSettings sets no value here, so after such a load this property
        /// holds null.
        /// </summary>
        public int[] CredentialsGridLocation
        {
            get { return _credentialsGridLocation; }
            set
            {
                _credentialsGridLocation = value;
                OnPropertyChanged("CredentialsGridLocation");
            }
        }

        public int[] SmtpGridLocation
        {
            get { return _smtpGridLocation; }
            set
            {
                _smtpGridLocation = value;
                OnPropertyChanged("SmtpGridLocation");
            }
        }

        public int AdditionalSmtpSettingsLocation
        {
            get { return _additionalSmtpSettingsLocation; }
            set
            {
                _additionalSmtpSettingsLocation = value;
                OnPropertyChanged("AdditionalSmtpSettingsLocation");
            }
        }

        public int AdditionalClientStateSendSettingsLocation
        {
            get { return _additionalClientStateSendSettingsLocation; }
            set
            {
                _additionalClientStateSendSettingsLocation = value;
                OnPropertyChanged("AdditionalClientStateSendSettingsLocation");
            }
        }

        public Visibility SmtpVisibility
        {
            get { return _smtpVisibility; }
            set
            {
                _smtpVisibility = value;
                OnPropertyChanged("SmtpVisibility");
            }
        }

        public Visibility CredentialsVisibility
        {
            get { return _credentialsVisibility; }
            set
            {
                _credentialsVisibility = value;
                OnPropertyChanged("CredentialsVisibility");
            }
        }

        public Visibility NoAdditionalSettingsVisibility
        {
            get { return _noAdditionalSettingsVisibility; }
            set
            {
                _noAdditionalSettingsVisibility = value;
                OnPropertyChanged("NoAdditionalSettingsVisibility");
            }
        }

        public Visibility AdditionalSettingsVisibility
        {
            get { return _additionalSettingsVisibility; }
            set
            {
                _additionalSettingsVisibility = value;
                OnPropertyChanged("AdditionalSettingsVisibility");
            }
        }

        public Visibility AdditionalSettingsSmtpVisibility
        {
            get { return _AdditionalSettingsSmtpVisibility; }
            set
            {
                _AdditionalSettingsSmtpVisibility = value;
                OnPropertyChanged("AdditionalSettingsSmtpVisibility");
            }
        }

        public Visibility AdditionalSettingsClientStateSendVisibility
        {
            get { return _additionalSettingsClientStateSendVisibility; }
            set
            {
                _additionalSettingsClientStateSendVisibility = value;
                OnPropertyChanged("AdditionalSettingsClientStateSendVisibility");
            }
        }

        public Visibility ExternalMailSettingsVisibility
        {
            get { return _externalMailSettingsVisibility; }
            set
            {
                _externalMailSettingsVisibility = value;
                OnPropertyChanged("ExternalMailSettingsVisibility");
            }
        }

        public string ValidationFirstGroupHeader
        {
            get { return _validationFirstGroupHeader; }
            set
            {
                _validationFirstGroupHeader = value;
                OnPropertyChanged("ValidationFirstGroupHeader");
            }
        }

        public int SmtpTab4Location
        {
            get { return _smtpTab4Location; }
            set
            {
                _smtpTab4Location = value;
                OnPropertyChanged("SmtpTab4Location");
            }
        }

        public Visibility SmtpTab4Visibility
        {
            get { return _smtpTab4Visibility; }
            set
            {
                _smtpTab4Visibility = value;
                OnPropertyChanged("SmtpTab4Visibility");
            }
        }

        public Visibility SmtpTab4MailExportVisibility
        {
            get { return _smtpTab4MailExportVisibility; }
            set
            {
                _smtpTab4MailExportVisibility = value;
                OnPropertyChanged("SmtpTab4MailExportVisibility");
            }
        }

        public string TestEmailForSend
        {
            get { return _testEmailForSend; }
            set
            {
                _testEmailForSend = value;
                OnPropertyChanged("TestEmailForSend");
            }
        }

        public string ValidateStatusLabel
        {
            get { return _validateStatusLabel; }
            set
            {
                _validateStatusLabel = value;
                OnPropertyChanged("ValidateStatusLabel");
            }
        }
        public string SendingTestEmailStatusLabel
        {
            get { return _sendingTestEmailStatusLabel; }
            set
            {
                _sendingTestEmailStatusLabel = value;
                OnPropertyChanged("SendingTestEmailStatusLabel");
            }
        }
        public string StatusResultTextBox
        {
            get { return _statusResultTextBox; }
            set
            {
                _statusResultTextBox = value;
                OnPropertyChanged("StatusResultTextBox");
            }
        }

        /// <summary>
        /// Any assignment, null included, collapses the details pane and clears the copy status.
        /// CopyTestDetails does nothing while the value is null or empty.
        /// </summary>
        public string TestErrorDetails
        {
            get { return _testErrorDetails; }
            set
            {
                _testErrorDetails = value;
                OnPropertyChanged("TestErrorDetails");
                // A new test result must not open on top of the previous one's details.
                IsTestDetailsShown = false;
                TestDetailsCopyStatus = string.Empty;
            }
        }

        /// <summary>
        /// Flipped by ToggleTestDetailsCommand. It also falls back to false each time
        /// TestErrorDetails is set.
        /// </summary>
        public bool IsTestDetailsShown
        {
            get { return _isTestDetailsShown; }
            set
            {
                _isTestDetailsShown = value;
                OnPropertyChanged("IsTestDetailsShown");
            }
        }

        public string TestDetailsCopyStatus
        {
            get { return _testDetailsCopyStatus; }
            set
            {
                _testDetailsCopyStatus = value;
                OnPropertyChanged("TestDetailsCopyStatus");
            }
        }

        /// <summary>
        /// Why the step cannot be left, shown under the tab itself. Empty while it can be.
        /// </summary>
        public string StepErrorMessage
        {
            // Set by CanLeaveStep. It is cleared by BackTab, by a method change in
            // RadioButtonEvent and at the start of ValidateCredentials. The finally of
            // ValidateCredentials clears it only when it still holds the running-test message.
            get { return _stepErrorMessage; }
            set
            {
                _stepErrorMessage = value;
                OnPropertyChanged("StepErrorMessage");
            }
        }
        /// <summary>
        /// Cleared at the start of each save attempt on tab 5 and set there when the save is
        /// refused, after the wizard goes back to tab 4.
        /// </summary>
        public string SaveErrorMessage
        {
            get { return _saveErrorMessage; }
            set
            {
                _saveErrorMessage = value;
                OnPropertyChanged("SaveErrorMessage");
            }
        }

        /// <summary>
        /// Also serves as the busy flag. A second ValidateCredentials call while it is true only
        /// queues a rerun, and CanLeaveStep refuses to leave the test step while it is true.
        /// </summary>
        public bool IsValidating
        {
            get { return _isValidating; }
            set
            {
                _isValidating = value;
                OnPropertyChanged("IsValidating");
            }
        }

        /// <summary>
        /// Guards SendTestEmail against a second send. Unlike a validation press, a press during a
        /// send is dropped and not queued.
        /// </summary>
        public bool IsSendingTestEmail
        {
            get { return _isSendingTestEmail; }
            set
            {
                _isSendingTestEmail = value;
                OnPropertyChanged("IsSendingTestEmail");
            }
        }

        /// <summary>
        /// LoadSummarySettingsGridData assigns a new collection on each run, and this setter tells
        /// the view to rebind.
        /// </summary>
        public ObservableCollection<SummarySetting> SummarySettings
        {
            get { return _summarySetting; }
            set
            {
                _summarySetting = value;
                OnPropertyChanged("SummarySettings");
            }
        }
        public Visibility OnlineMethodsVisibility
        {
            get { return _onlineMethodsVisibility; }
            set
            {
                _onlineMethodsVisibility = value;
                OnPropertyChanged("OnlineMethodsVisibility");
            }
        }
        #endregion
        #endregion

        #region Constructor
        public EmailUpdatesModalViewModel(IEmailUpdateService emailUpdateService)
        {
            // _closed is set before the dialog closes, so a test still on its way starts no queued
            // rerun once it finishes.
            CloseCommand = new ButtonCommandHandler(param => { _closed = true; CloseButton(param); });
            MoveToPreviousTabCommand = new ButtonCommandHandler(parameter => BackTab());
            RadioButtonCommand = new ButtonCommandHandler(RadioButtonEvent);
            // Saves with the outcome written into the output box. The result tuple is not used by
            // this command.
            SendDetailsButtonCommand = new ButtonCommandHandler(parameter => SubmitAVDetails(true));
            ValidateButtonCommand = new ButtonCommandHandler(parameter => ValidateCredentials());
            SendTestEmailButtonCommand = new ButtonCommandHandler(parameter => SendTestEmail());
            // The command parameter passes through RefreshTabItems to CloseHost when the save on
            // tab 5 succeeds.
            MoveToNextTabCommand = new ButtonCommandHandler(parameter => RefreshTabItems(parameter));
            // Receives the checkbox value as its parameter, and CheckBoxSmptClientSend treats that
            // value as a bool.
            ClientEnableSmtpClientSendCheckboxCommand = new ButtonCommandHandler(CheckBoxSmptClientSend);
            // Retry runs the whole load again, the loading state included.
            RetryLoadCommand = new ButtonCommandHandler(parameter => LoadData());
            ToggleTestDetailsCommand = new ButtonCommandHandler(parameter => IsTestDetailsShown = !IsTestDetailsShown);
            CopyTestDetailsCommand = new ButtonCommandHandler(parameter => CopyTestDetails());

            // Must be assigned before LoadData below, which calls the service at once.
            _emailUpdateService = emailUpdateService;

            // LoadData is started without awaiting, so the constructor returns while the settings
            // are fetched. The pages stay hidden until MarkSettingsLoaded runs.
            LoadData();
        }
        #endregion

        #region Load

        /// <summary>
        /// Shows the page while the settings are fetched from the client service,
        /// so the wizard never shows the stored configuration as empty.
        /// </summary>
        private async Task LoadData()
        {
            // Hides everything first, so a retry after a failure shows the loading text rather
            // than the old error.
            MarkSettingsLoading();
            // TryLoadData turns every failure into false, so this is the only place the error
            // state is set during a load.
            if (!await TryLoadData())
            {
                MarkSettingsLoadFailed();
            }
        }

        /// <summary>
        /// Fetches the settings and fills the wizard. False on any failure, so
        /// LoadData can show the error.
        /// </summary>
        private async Task<bool> TryLoadData()
        {
            try
            {
                // A null answer counts as a failure, the same as an exception.
                var data = await _emailUpdateService.GetEmailUpdateSettings();
                if (data == null) return false;

                // A server that has never been configured returns the programmed defaults.
                // Those count as not stored, and the online method of the license is shown for them.
                _storedSettings = HasConfiguredSettings(data) ? data : null;
                if (!HasConfiguredSettings(data))
                {
                    // Example: an unconfigured server answers POP3 with a blank address,
                    // credentials and vessel name. HasConfiguredSettings gives false,
                    // _storedSettings stays null, and the method becomes DefaultOnlineMethod,
                    // which is Weekly for an Entry or unknown license.
                    data.UpdateMethodType = DefaultOnlineMethod();
                }

                // Assigned before the layout is built, because SetInitialLayoutValueSettings reads
                // EnableSmtpClientSend from EmailUpdatesSettings.
                EmailUpdatesSettings = data;
                var layout = SetInitialLayoutValueSettings(data.UpdateMethodType);
                UpdateMethodHeader = layout.UpdateMethodHeader;
                ClientStateCheckBoxVisibility = layout.ClientStateCheckBoxVisibility;
                SettingsServerHeader = layout.SettingsServerHeader;
                SmtpVisibility = layout.SmtpVisibility;
                CredentialsVisibility = layout.CredentialsVisibility;
                CredentialsGridLocation = layout.CredentialsGridLocation;
                SmtpGridLocation = layout.SmtpGridLocation;
                NoAdditionalSettingsVisibility = layout.NoAdditionalSettingsVisibility;
                AdditionalSettingsVisibility = layout.AdditionalSettingsVisibility;
                AdditionalSettingsSmtpVisibility = layout.AdditionalSettingsSmtpVisibility;
                // The layout's locations are nullable. A method without a layout case leaves them
                // null, and they become 0 here.
                AdditionalClientStateSendSettingsLocation = layout.AdditionalClientStateSendSettingsLocation.GetValueOrDefault();
                AdditionalSmtpSettingsLocation = layout.AdditionalSmtpSettingsLocation.GetValueOrDefault();
                AdditionalSettingsClientStateSendVisibility = layout.AdditionalSettingsClientStateSendVisibility;
                ExternalMailSettingsVisibility = layout.ExternalMailSettingsVisibility;
                ValidationFirstGroupHeader = layout.ValidationFirstGroupHeader;
                SmtpTab4MailExportVisibility = layout.SmtpTab4MailExportVisibility;
                SmtpTab4Visibility = layout.SmtpTab4Visibility;
                SmtpTab4Location = layout.SmtpTab4Location.GetValueOrDefault();
                // LoadCredentials can fill default filters or a default folder into data before
                // the summary reads it. Data and EmailUpdatesSettings are the same object here, so
                // both summary columns read it.
                LoadCredentials(data);
                LoadSummarySettingsGridData(data);
                MarkSettingsLoaded();
                return true;
            }
            catch (Exception)
            {
                // Any exception from the service or from filling the pages makes LoadData show the
                // load error and the Retry button.
                return false;
            }
        }
        #endregion

        #region Navigation

        /// <summary>
        /// Steps back one tab, or two from the last tab.
        /// </summary>
        private void BackTab()
        {
            try
            {
                // Example: from tab 5 the step is 2 and the wizard goes to 3, skipping 4; from tab
                // 4 it goes to 3. From tab 0 the target is -1, and the tab does not change.
                int step = _activeTab == TestStep + 2 ? 2 : 1;
                int previousTab = _activeTab - step;
                // Leaving a step backwards drops its refusal message, so it does not show on the
                // earlier tab.
                StepErrorMessage = string.Empty;
                if (previousTab >= 0) ActiveTab = previousTab;
            }
            catch { }
        }

        private static void CloseButton(object param)
        {
            // CloseCommand sets _closed before it calls this, so the close path and the save path
            // both mark the wizard closed first.
            CloseHost(param);
        }

        /// <summary>
        /// Closes the wizard through the dialog close command.
        /// </summary>
        private static void CloseHost(object param)
        {
            // Executes DialogCommands.Close with no parameter and no target.
            DialogCommands.Close.Execute(null, null);
        }
        #endregion

        /// <summary>
        /// Sends the user's choices to the client. Returns whether it was accepted, and why if not.
        /// </summary>
        private async Task<Tuple<bool, string>> SubmitAVDetails(bool showInStatusTextBox = false)
        {
            try
            {
                // The flag is checked before the null test, so a failed load reports its own
                // reason. Both refusals return before FinalizeCredentials, so the settings are
                // left unchanged.
                if (_settingsLoadFailed)
                {
                    return Tuple.Create(false, "the current settings could not be loaded from the server");
                }
                if (EmailUpdatesSettings == null)
                {
                    return Tuple.Create(false, "there are no settings to save");
                }
                // Copies the bound credential fields into the settings, so the save carries what
                // the pages show.
                FinalizeCredentials();
                var response = await _emailUpdateService.SaveEmailUpdateSettings(EmailUpdatesSettings);
                if (!response.IsSuccessStatusCode)
                {
                    // The client answers with its own message when it can; a generic
                    // "service returned" hides what went wrong.
                    string body = await response.Content.ReadAsStringAsync();
                    // Example: the body "\"Port missing\"" is trimmed of spaces and quotes to Port
                    // missing. An empty body with status 500 gives "service returned 500
                    // InternalServerError".
                    string message = string.IsNullOrWhiteSpace(body)
                        ? $"service returned {(int)response.StatusCode} {response.StatusCode}"
                        : body.Trim().Trim('"');
                    if (showInStatusTextBox)
                    {
                        StatusResultTextBox += "Error in saving email update details: " + message + Environment.NewLine;
                    }
                    return Tuple.Create(false, message);
                }

                if (showInStatusTextBox)
                {
                    StatusResultTextBox += "Successful saving email update details." + Environment.NewLine;
                }
                // An empty reason marks success; RefreshTabItems reads only Item1 to decide
                // between closing and going back to tab 4.
                return Tuple.Create(true, string.Empty);
            }
            catch (Exception ex)
            {
                if (showInStatusTextBox)
                {
                    StatusResultTextBox += "Error in saving email update details: " + ex.Message + Environment.NewLine;
                }

                // The exception message is passed up as the reason, so tab 5 shows it after
                // "Saving settings failed: ".
                return Tuple.Create(false, ex.Message);
            }
        }

        private void FinalizeCredentials()
        {
                try
                {
                    // Does nothing unless IdentificationSettings exists. ValidateCredentials
                    // creates that object first for this reason.
                    if (EmailUpdatesSettings?.IdentificationSettings != null)
                    {
                        // For POP3 and IMAP, the bound pair becomes the email credentials and the
                        // download credentials are cleared, so only the set of the chosen method
                        // is sent.
                        if (EmailUpdatesSettings.UpdateMethodType == UpdateSettings.Pop3 ||
                            EmailUpdatesSettings.UpdateMethodType == UpdateSettings.IMAP)
                        {
                            EmailUpdatesSettings.IdentificationSettings.EmailCredentials = new Credentials
                            {
                                Username = Username,
                                Password = Password
                            };
                            EmailUpdatesSettings.IdentificationSettings.DownloadCredentials = null;
                        }
                        else if (EmailUpdatesSettings.UpdateMethodType == UpdateSettings.Daily ||
                                 EmailUpdatesSettings.UpdateMethodType == UpdateSettings.Weekly)
                        {
                            // For Daily and Weekly, the bound pair and the proxy flag become the
                            // download credentials, and the email credentials are cleared.
                            // ExternalMailClient matches neither branch and leaves both sets as
                            // they were.
                            EmailUpdatesSettings.IdentificationSettings.DownloadCredentials = new Credentials
                            {
                                Username = Username,
                                Password = Password,
                                EnableIgnoreProxy = EnableIgnoreProxy
                            };
                            EmailUpdatesSettings.IdentificationSettings.EmailCredentials = null;
                            // The additional settings are replaced by new objects with fixed
                            // filter values on every call under an online method, so the server,
                            // SMTP and client-state values entered for a mail method are not kept.
                            EmailUpdatesSettings.AdditionalSettings = new AdditionalSetting
                            {
                                UpdateServerSettings = new UpdateServerSettings(),
                                AttachmentExportSettings = new AttachmentExportSettings
                                {
                                    SenderFilter = "updates@avupdates.example",
                                    SubjectFilter = "AV updates"
                                },
                                ClientStateSendSettings = new ClientStateSendSettings(),
                                SmtpSettings = new SmtpSettings()
                            };
                        }

                        // Runs for every method: the SMTP pair is copied while authentication is
                        // required, and set to null otherwise.
                        if (EmailUpdatesSettings.IdentificationSettings.IsRequiredSmtpAuthentication)
                        {
                            EmailUpdatesSettings.IdentificationSettings.SmtpCredentials = new Credentials
                            {
                                Username = SmtpUsername,
                                Password = SmtpPassword
                            };
                        }
                        else
                        {
                            EmailUpdatesSettings.IdentificationSettings.SmtpCredentials = null;
                        }
                    }
               
            }
             catch { }
        }

        #region Methods Url

        /// <summary>
        /// Drops a port over from the other mail method. Both unencrypted and both encrypted share
        /// a port, so a switch between POP3 and IMAP would otherwise keep the other one's default.
        /// A port which is not a default is a value the user typed and is left alone.
        /// </summary>
        private void ApplyDefaultPortForMethod()
        {
            // Nothing happens when the settings or their server part are missing, for example
            // during loading.
            var server = EmailUpdatesSettings?.AdditionalSettings?.UpdateServerSettings;
            if (server == null) return;

            // Trimmed only for the comparison. When a default is written it replaces the value,
            // spaces included.
            string port = server.PortNumber?.Trim();
            switch (EmailUpdatesSettings?.UpdateMethodType)
            {
                // Example: POP3 with 993 becomes 995, and POP3 with 143 or an empty port becomes
                // 110. A port such as 2110 matches no guard and is kept.
                case UpdateSettings.Pop3 when string.IsNullOrEmpty(port) || port == "143" || port == "993":
                    server.PortNumber = port == "993" ? "995" : "110";
                    break;
                // The mirror case: IMAP with 995 becomes 993, and IMAP with 110 or an empty port
                // becomes 143. Other methods never reach a case.
                case UpdateSettings.IMAP when string.IsNullOrEmpty(port) || port == "110" || port == "995":
                    server.PortNumber = port == "995" ? "993" : "143";
                    break;
            }
        }
        #endregion

        #region Radio Button
        private void RadioButtonEvent(object parameter)
        {
            try
            {
                // The parameter is "Online" or an UpdateSettings member name. A parameter that is
                // not a string makes the cast throw, and the catch below drops the press.
                string selection = (string)parameter;
                // MarkSettingsLoadFailed() clears EmailUpdatesSettings. The wizard stays
                // unusable until the settings can be loaded.
                if (_settingsLoadFailed) return;
                // Creates settings only when no load failure is recorded, so a method can still be
                // set on an empty object.
                if (EmailUpdatesSettings == null)
                {
                    EmailUpdatesSettings = new EmailUpdatesSettings();
                }
                // The method's text before the change.
                string oldMethodText = MethodText(EmailUpdatesSettings.UpdateMethodType);

                if (selection == "Online")
                {
                    // Online covers the weekly and the daily method: an online method already chosen is kept.
                    if (!IsOnlineMethodSelected)
                    {
                        EmailUpdatesSettings.UpdateMethodType = DefaultOnlineMethod();
                    }
                }
                else
                {
                    // Enum.Parse is case-sensitive and throws on an unknown name. That happens
                    // before any change to the method, so the catch leaves the method as it was.
                    EmailUpdatesSettings.UpdateMethodType = (UpdateSettings)Enum.Parse(typeof(UpdateSettings), selection);
                }
                // The port is adjusted and the credentials swapped only after the new method is
                // set, because both read UpdateMethodType.
                ApplyDefaultPortForMethod();
                ShowCredentialsOfSelectedMethod();
                NotifyUpdateMethodChanged();
                // Example: POP3 to IMAP changes the text and drops the old result. Daily to Weekly
                // keeps it, because both read Online update.
                if (MethodText(EmailUpdatesSettings.UpdateMethodType) != oldMethodText)
                {
                    // A changed method drops the step message and the previous test result.
                    StepErrorMessage = string.Empty;
                    ValidateStatusLabel = string.Empty;
                    _failedTestAcknowledged = false;
                }

                // A case that does not set a property leaves its previous value in place. For
                // example, the ExternalMailClient case sets no credentials location and no SMTP
                // visibility.
                switch (EmailUpdatesSettings.UpdateMethodType)
                {
                    case UpdateSettings.Pop3:
                        UpdateMethodHeader = "POP3 mailbox credentials";
                        ClientStateCheckBoxVisibility = Visibility.Visible;
                        CredentialsVisibility = Visibility.Visible;
                        CredentialsGridLocation = new[] { 3, 1 };
                        SmtpGridLocation = new[] { 1, 3 };
                        SettingsServerHeader = "POP3 server";
                        NoAdditionalSettingsVisibility = Visibility.Hidden;
                        AdditionalSettingsVisibility = Visibility.Visible;
                        AdditionalClientStateSendSettingsLocation = 3;
                        AdditionalSmtpSettingsLocation = 3;
                        ExternalMailSettingsVisibility = Visibility.Hidden;
                        ValidationFirstGroupHeader = "Mail export";
                        SmtpTab4MailExportVisibility = Visibility.Visible;
                        SmtpTab4Location = 3;
                        break;
                    case UpdateSettings.IMAP:
                        UpdateMethodHeader = "IMAP mailbox credentials";
                        ClientStateCheckBoxVisibility = Visibility.Visible;
                        CredentialsVisibility = Visibility.Visible;
                        CredentialsGridLocation = new[] { 3, 1 };
                        SmtpGridLocation = new[] { 1, 3 };
                        SettingsServerHeader = "IMAP server";
                        NoAdditionalSettingsVisibility = Visibility.Hidden;
                        AdditionalSettingsVisibility = Visibility.Visible;
                        AdditionalClientStateSendSettingsLocation = 3;
                        AdditionalSmtpSettingsLocation = 3;
                        ExternalMailSettingsVisibility = Visibility.Hidden;
                        ValidationFirstGroupHeader = "Mail export";
                        SmtpTab4MailExportVisibility = Visibility.Visible;
                        SmtpTab4Location = 3;
                        break;
                    case UpdateSettings.ExternalMailClient:
                        UpdateMethodHeader = "SMTP credentials";
                        ClientStateCheckBoxVisibility = Visibility.Visible;
                        CredentialsVisibility = Visibility.Hidden;
                        SmtpGridLocation = new[] { 3, 1 };
                        NoAdditionalSettingsVisibility = Visibility.Hidden;
                        AdditionalSettingsVisibility = Visibility.Hidden;
                        AdditionalClientStateSendSettingsLocation = 1;
                        AdditionalSmtpSettingsLocation = 3;
                        ExternalMailSettingsVisibility = Visibility.Visible;
                        ValidationFirstGroupHeader = "Mail folder";
                        SmtpTab4MailExportVisibility = Visibility.Visible;
                        SmtpTab4Location = 1;
                        break;
                    case UpdateSettings.Weekly:
                        UpdateMethodHeader = "Download credentials";
                        ClientStateCheckBoxVisibility = Visibility.Hidden;
                        SmtpVisibility = Visibility.Hidden;
                        CredentialsVisibility = Visibility.Visible;
                        CredentialsGridLocation = new[] { 1, 1 };
                        SmtpGridLocation = new[] { 1, 3 };
                        NoAdditionalSettingsVisibility = Visibility.Visible;
                        AdditionalSettingsVisibility = Visibility.Hidden;
                        AdditionalSettingsSmtpVisibility = Visibility.Hidden;
                        AdditionalClientStateSendSettingsLocation = 3;
                        AdditionalSmtpSettingsLocation = 3;
                        ExternalMailSettingsVisibility = Visibility.Hidden;
                        ValidationFirstGroupHeader = "Download credentials";
                        SmtpTab4MailExportVisibility = Visibility.Visible;
                        SmtpTab4Visibility = Visibility.Hidden; //If credential is visible then disable this
                        SmtpTab4Location = 1;
                        break;
                    case UpdateSettings.Daily:
                        UpdateMethodHeader = "Download credentials";
                        ClientStateCheckBoxVisibility = Visibility.Hidden;
                        SmtpVisibility = Visibility.Hidden;
                        CredentialsVisibility = Visibility.Visible;
                        CredentialsGridLocation = new[] { 1, 1 };
                        SmtpGridLocation = new[] { 1, 3 };
                        NoAdditionalSettingsVisibility = Visibility.Visible;
                        AdditionalSettingsVisibility = Visibility.Hidden;
                        AdditionalSettingsSmtpVisibility = Visibility.Hidden;
                        AdditionalClientStateSendSettingsLocation = 3;
                        AdditionalSmtpSettingsLocation = 3;
                        ExternalMailSettingsVisibility = Visibility.Hidden;
                        ValidationFirstGroupHeader = "Download credentials";
                        SmtpTab4MailExportVisibility = Visibility.Visible;
                        SmtpTab4Visibility = Visibility.Hidden; //If credential is visible then disable this
                        SmtpTab4Location = 1;
                        break;
                }

                // Runs after the layout switch, so the visibilities it sets win over those set in
                // the switch. For Daily and Weekly it makes the SMTP parts Visible again.
                CheckBoxSmptClientSend(EmailUpdatesSettings.EnableSmtpClientSend);
            }
            catch { }
        }

        private static string MethodText(UpdateSettings? method)
        {
            // Used both for display and for change detection. A null or unknown method gives an
            // empty text, which the summary's Stored turns into "not set".
            return method switch
            {
                UpdateSettings.Daily or UpdateSettings.Weekly => "Online update",
                UpdateSettings.Pop3 => "Update mail over POP3",
                UpdateSettings.IMAP => "Update mail over IMAP",
                UpdateSettings.ExternalMailClient => "Mail saved by another mail program",
                _ => ""
            };
        }

        /// <summary>
        /// Names the interval of an online method.
        /// </summary>
        internal static string IntervalText(UpdateSettings? method)
        {
            // Only Daily and Weekly have a text. Any other method gives an empty string, shown as
            // "not set" in the summary's old column.
            return method switch
            {
                UpdateSettings.Daily => "Every day",
                UpdateSettings.Weekly => "Every week",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Whether the portal sets the interval: any known license other than Entry,
        /// the license of a successful test first.
        /// </summary>
        private bool PortalSetsInterval()
        {
            // The tested license wins over the license service. Example: a test reports Entry
            // while the service says Full, and this gives false; nothing tested and no known
            // license also gives false.
            var license = _testedLicenseType ?? LicenseTypeService.Instance.LicenseType;
            return license.HasValue && license.Value != LicenseTypeEnum.Entry;
        }

        /// <summary>
        /// Whether the license, known or tested, is Elite.
        /// </summary>
        private bool IsElite()
        {
            // Either source is enough, so a successful test reporting Elite counts even when the
            // service does not know the license yet.
            return LicenseTypeService.Instance.IsElite || _testedLicenseType == LicenseTypeEnum.Elite;
        }

        /// <summary>
        /// The online method for the license: the portal's choice where the portal sets
        /// the interval, weekly otherwise.
        /// </summary>
        private UpdateSettings DefaultOnlineMethod()
        {
            // Example: for an Entry license the portal branch is skipped and the result is Weekly.
            // If PortalUpdateInterval gives a text that is not a member name, the result falls
            // back to Weekly as well.
            if (PortalSetsInterval())
            {
                bool elite = IsElite();
                string configured = Helpers.LicenseTypeService.Instance.ServerUpdateMethod;
                // Null when nothing was stored, so a server without a saved configuration passes
                // no first-use method.
                string firstuse = _storedSettings?.UpdateMethodType.ToString();
                if (Enum.TryParse(Helpers.PortalUpdateInterval.OnlineMethod(elite, configured, firstuse), out UpdateSettings method))
                {
                    return method;
                }
            }
            return UpdateSettings.Weekly;
        }

        private static string EnumText(Enum value)
        {
            // A null value, as when the settings objects above are missing, gives an empty text.
            if (value == null) return string.Empty;
            // Reads the DescriptionAttribute of the enum member. A value with no named member
            // finds no field, and the member name text is used instead.
            var attribute = value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false) as System.ComponentModel.DescriptionAttribute[];
            string text = attribute != null && attribute.Length > 0 ? attribute[0].Description : null;
            return string.IsNullOrEmpty(text) ? value.ToString() : text;
        }
        #endregion

        #region External mail folder
        /// <summary>
        /// Backs LicenseDowngradeWarning. Empty means no warning line is shown.
        /// </summary>
        private string _licenseDowngradeWarning = string.Empty;

        /// <summary>
        /// What choosing a mail method does to the server's license, said before it is applied.
        /// </summary>
        public string LicenseDowngradeWarning
        {
            get { return _licenseDowngradeWarning; }
            set
            {
                _licenseDowngradeWarning = value;
                OnPropertyChanged("LicenseDowngradeWarning");
            }
        }

        private void UpdateLicenseDowngradeWarning()
        {
            // Set only when a mail method is selected and the known license is Full; every other
            // case clears the warning. RefreshTabItems calls this on tab 4 after refreshing the
            // license.
            LicenseDowngradeWarning = IsMailMethodSelected && LicenseTypeService.Instance.LicenseType.GetValueOrDefault() == LicenseTypeEnum.Full
                ? "Update by mail is part of the Entry subscription. Saving this sets the license of this server to Entry, and Network discovery, Firewall, Awareness and Security news are no longer available in the console."
                : string.Empty;
        }

        /// <summary>
        /// Called before the wizard leaves a step. On the test step a running test blocks,
        /// and a failed test blocks once.
        /// </summary>
        public bool CanLeaveStep(int stepIndex)
        {
            // Cleared first so a block left from an earlier press cannot swallow this one. Steps
            // other than the test step are never refused.
            _stepBlocked = false;
            if (stepIndex != TestStep) return true;

            // Once a test has failed, the page says so and a second press goes on,
            // so the wizard is never stuck on a failing test.
            if (IsValidating)
            {
                // RefreshTabItems reads _stepBlocked on the same press and returns without acting,
                // so a refused Next press starts nothing.
                _stepBlocked = true;
                StepErrorMessage = TestStillRunningMessage;
                return false;
            }
            // Compares with the "Failed" label written by ShowTestResult, by the catch in
            // ValidateCredentials and by the folder check. A successful, empty or already
            // acknowledged result lets the step go.
            if (ValidateStatusLabel != "Failed" || _failedTestAcknowledged) return true;

            // First refusal after a failure. The next call finds the acknowledgement and returns
            // true, until a new test or a method change clears it.
            _failedTestAcknowledged = true;
            _stepBlocked = true;
            StepErrorMessage = "The test failed. Press Next again to continue with these settings anyway.";
            return false;
        }

        /// <summary>
        /// A failed test on the test page is shown, then acknowledged on the second press.
        /// </summary>
        private bool _failedTestAcknowledged;

        /// <summary>
        /// Throws away the result of a test which used to validate another method's credentials.
        /// The page shows only the current method's result, so a failure of the previous one must
        /// not stop the wizard on a method which has never been tested at all.
        /// </summary>
        private void ClearTestResult()
        {
            // Bumping the generation makes every test and send still waiting compare unequal after
            // its await and return without writing to the page.
            _testGeneration++;
            // A rerun queued for the old result is dropped. The generation check in
            // ValidateCredentials would refuse it as well.
            _testRequestedWhileRunning = false;
            ValidateStatusLabel = string.Empty;
            SendingTestEmailStatusLabel = string.Empty;
            StatusResultTextBox = string.Empty;
            TestErrorDetails = null;
            TestDetailsCopyStatus = string.Empty;
            OnlineMethodsVisibility = Visibility.Hidden;
            _failedTestAcknowledged = false;
        }

        /// <summary>
        /// Called by the host window when the wizard closes, so a late test result starts no further test.
        /// </summary>
        public void MarkClosed()
        {
            // Lets the host window set the same flag as CloseCommand, so a queued rerun does not
            // start after the window closes another way.
            _closed = true;
        }

        private async void ValidateCredentials()
        {
            // Example: a test of generation 7 is running and the user presses again, so the flag
            // is set and 7 is recorded. If generation is still 7 when the run ends, and the wizard
            // is open on the test step, the test runs once more.
            if (IsValidating)
            {
                // A press during a running test is taken when this run is over.
                _testRequestedWhileRunning = true;
                _requestedForGeneration = _testGeneration;
                return;
            }

            // A result that comes back for an older generation is dropped.
            int generation = _testGeneration;
            IsValidating = true;
            _failedTestAcknowledged = false;
            ValidateStatusLabel = string.Empty;
            StatusResultTextBox = string.Empty;
            TestErrorDetails = null;
            StepErrorMessage = string.Empty;
            try
            {
                // The objects are created so FinalizeCredentials has an IdentificationSettings to
                // write into; without it the copy would do nothing.
                if (EmailUpdatesSettings == null)
                {
                    EmailUpdatesSettings = new EmailUpdatesSettings();
                }

                if (EmailUpdatesSettings.IdentificationSettings == null)
                {
                    EmailUpdatesSettings.IdentificationSettings = new IdentificationSettings();
                }

                // The entered credentials go into the settings before they are tested.
                FinalizeCredentials();

                switch (EmailUpdatesSettings.UpdateMethodType)
                {
                    case UpdateSettings.Pop3:
                        StatusResultTextBox += "Testing the POP3 settings..." + Environment.NewLine;
                        var pop3Result = await _emailUpdateService.ValidatePop3Mail(EmailUpdatesSettings);
                        // A stale result returns before anything is shown. The finally below still
                        // runs and clears IsValidating.
                        if (generation != _testGeneration) { return; }
                        ValidateStatusLabel = ShowTestResult(pop3Result);
                        break;
                    case UpdateSettings.IMAP:
                        StatusResultTextBox += "Testing the IMAP settings..." + Environment.NewLine;
                        var imapResult = await _emailUpdateService.ValidateImapMail(EmailUpdatesSettings);
                        if (generation != _testGeneration) { return; }
                        ValidateStatusLabel = ShowTestResult(imapResult);
                        break;
                    case UpdateSettings.ExternalMailClient:
                    {
                        // A stale network path can take a while to answer, so the folder is checked off the UI thread.
                        var folderResult = await Task.Run(CheckExternalMailFolder);
                        if (generation != _testGeneration) { return; }
                        StatusResultTextBox += folderResult.Item2;
                        ValidateStatusLabel = folderResult.Item1;
                        break;
                    }
                    case UpdateSettings.Daily:
                    case UpdateSettings.Weekly:
                        StatusResultTextBox += "Testing the download credentials..." + Environment.NewLine;
                        // Only the identification part is sent for the online test, so the
                        // additional settings play no part in it.
                        var dailyResult = await _emailUpdateService.ValidateDailyCredentials(EmailUpdatesSettings.IdentificationSettings);
                        if (generation != _testGeneration) { return; }
                        ValidateStatusLabel = ShowTestResult(dailyResult);
                        // Shown when the tested license is Entry, which cannot update online.
                        OnlineMethodsVisibility = dailyResult.Succeeded && dailyResult.LicenseType.GetValueOrDefault() == LicenseTypeEnum.Entry
                            ? Visibility.Visible
                            : Visibility.Hidden;
                        if (dailyResult.Succeeded && dailyResult.LicenseType != null)
                        {
                            // Stored only for a success that reports a license, so a failed test
                            // leaves the earlier value in place.
                            _testedLicenseType = dailyResult.LicenseType;
                            // The tested license decides the online method from now on.
                            if (PortalSetsInterval())
                            {
                                // For Entry, PortalSetsInterval gives false and the chosen method
                                // stays. For other licenses the portal's method replaces it.
                                EmailUpdatesSettings.UpdateMethodType = DefaultOnlineMethod();
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // A stale failure is dropped like a stale success. Otherwise the exception type
                // and the message as returned by VendorText.Strip go into the details.
                if (generation != _testGeneration) { return; }
                StatusResultTextBox += "The test did not run." + Environment.NewLine;
                TestErrorDetails = "Error: " + ex.GetType().Name + ": " + VendorText.Strip(ex.Message);
                ValidateStatusLabel = "Failed";
            }
            finally
            {
                // Cleared on every path, stale returns included, so the busy flag cannot stay set
                // after a run.
                IsValidating = false;
                // Only the message about a running test is cleared here.
                if (StepErrorMessage == TestStillRunningMessage) StepErrorMessage = string.Empty;
                if (_testRequestedWhileRunning)
                {
                    _testRequestedWhileRunning = false;
                    // The rerun is a plain call that starts a new run with the current generation.
                    // It is refused after a close, away from the test step, or when a
                    // ClearTestResult moved the generation on.
                    if (!_closed && ActiveTab == TestStep && _requestedForGeneration == _testGeneration)
                    {
                        // A test asked for during the run is taken only for the same generation,
                        // on the test step, while the wizard is open.
                        ValidateCredentials();
                    }
                }
            }
        }

        private async void SendTestEmail()
        {
            // A press during a send is dropped; nothing is queued.
            if (IsSendingTestEmail) return;

            StatusResultTextBox = string.Empty;
            SendingTestEmailStatusLabel = string.Empty;
            TestErrorDetails = null;
            // These checks return before IsSendingTestEmail is set, so no busy state needs
            // resetting on these paths.
            if (string.IsNullOrEmpty(TestEmailForSend))
            {
                StatusResultTextBox += "Type the mail address to send the test mail to." + Environment.NewLine;
                return;
            }
            if (EmailUpdatesSettings == null)
            {
                StatusResultTextBox += "The settings are not loaded. Close the wizard and open it again." + Environment.NewLine;
                return;
            }

            // This does not bump the generation itself; only a ClearTestResult during the send
            // makes its result stale.
            int generation = _testGeneration;
            IsSendingTestEmail = true;
            try
            {
                FinalizeCredentials();
                StatusResultTextBox += "Sending a test mail to " + TestEmailForSend + "..." + Environment.NewLine;
                var result = await _emailUpdateService.SendTestEmail(EmailUpdatesSettings, TestEmailForSend);
                // Whatever a press left on the page while the result was on its way is not about this test.
                if (generation != _testGeneration) return;
                // Without the hint, a failed send shows only the service's message and keeps its
                // details for the Details button.
                SendingTestEmailStatusLabel = ShowTestResult(result, withHint: false);
            }
            catch (Exception ex)
            {
                if (generation != _testGeneration) return;
                StatusResultTextBox += "The test mail was not sent." + Environment.NewLine;
                TestErrorDetails = "Error: " + ex.GetType().Name + ": " + VendorText.Strip(ex.Message);
                SendingTestEmailStatusLabel = "Failed";
            }
            finally
            {
                IsSendingTestEmail = false;
            }
        }

        /// <summary>
        /// Checks the folder another mail program saves the update mail in.
        /// Returns the status and the lines to show.
        /// </summary>
        private Tuple<string, string> CheckExternalMailFolder()
        {
            // Trimmed, so a path of spaces alone counts as not filled in.
            string folder = EmailUpdatesSettings?.AdditionalSettings?.UpdateServerSettings?.ExternalMailFolder?.Trim();
            if (string.IsNullOrEmpty(folder))
            {
                return Tuple.Create("Failed", "No folder is filled in on the Settings step." + Environment.NewLine);
            }

            try
            {
                // Directory.Exists gives false, without throwing, for a folder that is missing,
                // unreachable or not permitted. A path starting with a double backslash is treated
                // as a network share.
                if (!System.IO.Directory.Exists(folder))
                {
                    return Tuple.Create("Failed", folder.StartsWith(@"\\", StringComparison.Ordinal)
                        ? "The network folder " + folder + " cannot be reached from this computer. Check the path, that the other computer is on, and that the share is open to this computer." + Environment.NewLine
                        : "The folder " + folder + " does not exist on this computer. The server creates it when it first looks for update mail, but check the path for a typing error." + Environment.NewLine);
                }

                // Counts the update files in the folder.
                int files = System.IO.Directory.GetFiles(folder, "PORTITAV.r*", System.IO.SearchOption.TopDirectoryOnly).Length;
                string message = files > 0
                    ? $"The folder {folder} is there and holds {files} update file(s)." + Environment.NewLine
                    : "The folder " + folder + " is there. There are no update files in it yet." + Environment.NewLine;
                // The network note is added even on success, since the test runs under the user's
                // account and not the server's.
                if (folder.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    message += "Note: this is a network path. The server service signs in with its own account and may not reach it." + Environment.NewLine;
                }
                return Tuple.Create("Success", message);
            }
            catch (Exception ex)
            {
                // Errors from listing the files, such as a refused access, end here as a failed
                // check with the reason.
                return Tuple.Create("Failed", "The folder " + folder + " cannot be read. " + VendorText.Strip(ex.Message) + Environment.NewLine);
            }
        }

        /// <summary>
        /// The result is written in the output box and its failing text is kept for the
        /// Details button next to it. Returns the status label of the test.
        /// </summary>
        private string ShowTestResult(ConnectionTestResult result, bool withHint = true)
        {
            // The message line is written on every outcome. The hint comes only for a failure and
            // only when withHint is set.
            StatusResultTextBox += result.Message + Environment.NewLine;
            string hint = result.Succeeded || !withHint ? null : HintFor(result);
            if (!string.IsNullOrEmpty(hint))
            {
                StatusResultTextBox += hint + Environment.NewLine;
            }
            // Setting the details also collapses the pane, so a new result never opens on top of
            // the last one's text.
            TestErrorDetails = result.Succeeded ? null : result.Details;
            // These two strings are the labels CanLeaveStep compares with, so a change here must
            // match there.
            return result.Succeeded ? "Success" : "Failed";
        }

        /// <summary>
        /// Points at the usual cause of a failure, told from the message and the details.
        /// Null when nothing matches, and the message stands on its own.
        /// </summary>
        private string HintFor(ConnectionTestResult result)
        {
            // Message and details are searched together. The current method picks the online or
            // mail hints, not the kind of test that produced the result.
            string text = result.Message + " " + result.Details;
            return IsOnlineMethodSelected ? OnlineHintFor(text) : MailHintFor(text);
        }

        private string OnlineHintFor(string text)
        {
            // The first matching group wins, in this order. Example: "SSL handshake timed out"
            // matches the reach group and never reaches the TLS group. All checks ignore case.
            if (text.Contains("No such host", StringComparison.OrdinalIgnoreCase)
                || text.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || text.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            {
                return "Hint: the update server was not reached. Check that this vessel has an internet connection and that a firewall or proxy does not block it.";
            }
            if (text.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                || text.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                || text.Contains("TLS", StringComparison.OrdinalIgnoreCase))
            {
                return "Hint: the secure connection to the update server could not be made. A proxy that inspects traffic can cause this.";
            }
            // "unauthor" covers Unauthorized and its spelling variants, and "authentic" covers
            // both authentication and authenticate.
            if (text.Contains("unauthor", StringComparison.OrdinalIgnoreCase)
                || text.Contains("forbidden", StringComparison.OrdinalIgnoreCase)
                || text.Contains("authentic", StringComparison.OrdinalIgnoreCase)
                || text.Contains("credential", StringComparison.OrdinalIgnoreCase))
            {
                return "Hint: the update server refused the user name or the password. These are the download credentials of the subscription, not a mailbox login.";
            }
            return null;
        }

        private string MailHintFor(string text)
        {
            // Read only for the port shown in the mismatch hint.
            string port = EmailUpdatesSettings?.AdditionalSettings?.UpdateServerSettings?.PortNumber?.Trim();
            if (text.Contains("No such host", StringComparison.OrdinalIgnoreCase)
                || text.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || text.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            {
                return "Hint: the mail server was not reached. Check the address, the port and whether this vessel may reach it.";
            }
            // POP3 servers greet with +OK, so seeing it, or a complaint about the greeting, points
            // at a method or port that does not match the server.
            if (text.Contains("greeting", StringComparison.OrdinalIgnoreCase)
                || text.Contains("+OK", StringComparison.OrdinalIgnoreCase))
            {
                string protocol = EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.IMAP ? "IMAP" : "POP3";
                return $"Hint: the mail server does not answer as an {protocol} server on port {port}. POP3 uses 110 or 995, IMAP uses 143 or 993. Check the method and the port.";
            }
            // Checked after the reach and greeting groups, so a timeout during a TLS handshake
            // gets the reach hint.
            if (text.Contains("certificate", StringComparison.OrdinalIgnoreCase)
                || text.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                || text.Contains("TLS", StringComparison.OrdinalIgnoreCase))
            {
                return "Hint: the security setting does not match the port. Plain ports (110, 143) need No SSL/TLS or STARTTLS, the SSL ports (995, 993) need SSL.";
            }
            // Last group. A message naming both SSL and a password gets the security hint, because
            // that group comes first.
            if (text.Contains("authentic", StringComparison.OrdinalIgnoreCase)
                || text.Contains("login", StringComparison.OrdinalIgnoreCase)
                || text.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                return "Hint: the mailbox refused the user name or the password. Some providers need an app password instead of the normal one.";
            }
            return null;
        }

        private void CopyTestDetails()
        {
            // Nothing to copy after a success, because ShowTestResult sets the details to null
            // then.
            if (string.IsNullOrEmpty(TestErrorDetails)) return;

            try
            {
                System.Windows.Clipboard.SetText(TestErrorDetails);
                TestDetailsCopyStatus = "Details copied.";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // Clipboard.SetText throws ExternalException when another program holds the
                // clipboard. Only that exception is caught here, and the user is asked to try
                // again.
                TestDetailsCopyStatus = "The clipboard is in use. Try again.";
            }
        }

        private InitialLayoutValueSettings SetInitialLayoutValueSettings(UpdateSettings updateMethodType)
        {
            // Values a case does not set keep the defaults of InitialLayoutValueSettings. An
            // undefined method takes the default branch and returns those defaults.
            var returnValues = new InitialLayoutValueSettings();
            try
            {
                switch (updateMethodType)
                {
                    case UpdateSettings.Pop3:
                        returnValues.UpdateMethodHeader = "POP3 mailbox credentials";
                        returnValues.ClientStateCheckBoxVisibility = Visibility.Visible;
                        returnValues.ExternalMailSettingsVisibility = Visibility.Hidden;
                        returnValues.SettingsServerHeader = "POP3 server";
                        // Several mail visibilities follow EnableSmtpClientSend of
                        // EmailUpdatesSettings, not of the method argument. TryLoadData assigns
                        // the settings first for this reason.
                        returnValues.SmtpVisibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.CredentialsVisibility = Visibility.Visible;
                        returnValues.CredentialsGridLocation = new int[] { 3, 1 };
                        returnValues.SmtpGridLocation = new int[] { 1, 3 };
                        returnValues.NoAdditionalSettingsVisibility = Visibility.Hidden;
                        returnValues.AdditionalSettingsVisibility = Visibility.Visible;
                        returnValues.AdditionalSettingsSmtpVisibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.AdditionalClientStateSendSettingsLocation = 3;
                        returnValues.AdditionalSmtpSettingsLocation = 3;
                        returnValues.AdditionalSettingsClientStateSendVisibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.ExternalMailSettingsVisibility = Visibility.Hidden;
                        returnValues.ValidationFirstGroupHeader = "Mail export";
                        returnValues.SmtpTab4MailExportVisibility = Visibility.Visible;
                        returnValues.SmtpTab4Visibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.SmtpTab4Location = 3;
                        break;
                    case UpdateSettings.IMAP:
                        returnValues.UpdateMethodHeader = "IMAP mailbox credentials";
                        returnValues.ClientStateCheckBoxVisibility = Visibility.Visible;
                        returnValues.ExternalMailSettingsVisibility = Visibility.Hidden;
                        returnValues.SettingsServerHeader = "IMAP server";
                        // The IMAP case shows the SMTP part whatever the switch says, and it ties
                        // NoAdditionalSettingsVisibility to the switch.
                        returnValues.SmtpVisibility = Visibility.Visible;
                        returnValues.CredentialsVisibility = Visibility.Visible;
                        returnValues.CredentialsGridLocation = new int[] { 3, 1 };
                        returnValues.SmtpGridLocation = new int[] { 1, 3 };
                        returnValues.NoAdditionalSettingsVisibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.AdditionalSettingsVisibility = Visibility.Visible;
                        returnValues.AdditionalSettingsSmtpVisibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.AdditionalClientStateSendSettingsLocation = 3;
                        returnValues.AdditionalSmtpSettingsLocation = 3;
                        returnValues.AdditionalSettingsClientStateSendVisibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.ExternalMailSettingsVisibility = Visibility.Hidden;
                        returnValues.ValidationFirstGroupHeader = "Mail export";
                        returnValues.SmtpTab4MailExportVisibility = Visibility.Visible;
                        returnValues.SmtpTab4Visibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.SmtpTab4Location = 3;
                        break;
                    case UpdateSettings.ExternalMailClient:
                        returnValues.UpdateMethodHeader = "SMTP credentials";
                        returnValues.ClientStateCheckBoxVisibility = Visibility.Visible;
                        returnValues.ExternalMailSettingsVisibility = Visibility.Visible;
                        returnValues.SmtpVisibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.CredentialsVisibility = Visibility.Hidden;
                        // The ExternalMailClient case sets no CredentialsGridLocation; the
                        // credentials are hidden for this method.
                        returnValues.SmtpGridLocation = new int[] { 3, 1 };
                        returnValues.NoAdditionalSettingsVisibility = Visibility.Hidden;
                        returnValues.AdditionalSettingsVisibility = Visibility.Hidden;
                        returnValues.AdditionalSettingsSmtpVisibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.AdditionalClientStateSendSettingsLocation = 1;
                        returnValues.AdditionalSmtpSettingsLocation = 3;
                        returnValues.AdditionalSettingsClientStateSendVisibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.ExternalMailSettingsVisibility = Visibility.Visible;
                        returnValues.ValidationFirstGroupHeader = "Mail folder";
                        returnValues.SmtpTab4MailExportVisibility = Visibility.Visible;
                        returnValues.SmtpTab4Visibility = EmailUpdatesSettings?.EnableSmtpClientSend == true ? Visibility.Visible : Visibility.Hidden;
                        returnValues.SmtpTab4Location = 1;
                        break;
                    case UpdateSettings.Weekly:
                        returnValues.UpdateMethodHeader = "Download credentials";
                        returnValues.ClientStateCheckBoxVisibility = Visibility.Hidden;
                        returnValues.ExternalMailSettingsVisibility = Visibility.Hidden;
                        // Online methods hide every SMTP and client-state part regardless of the
                        // switch.
                        returnValues.SmtpVisibility = Visibility.Hidden;
                        returnValues.CredentialsVisibility = Visibility.Visible;
                        returnValues.CredentialsGridLocation = new int[] { 1, 1 };
                        returnValues.SmtpGridLocation = new int[] { 1, 3 };
                        returnValues.AdditionalClientStateSendSettingsLocation = 3;
                        returnValues.AdditionalSmtpSettingsLocation = 3;
                        returnValues.NoAdditionalSettingsVisibility = Visibility.Visible;
                        returnValues.AdditionalSettingsVisibility = Visibility.Hidden;
                        returnValues.AdditionalSettingsSmtpVisibility = Visibility.Hidden;
                        returnValues.AdditionalClientStateSendSettingsLocation = 3;
                        returnValues.AdditionalSmtpSettingsLocation = 3;
                        returnValues.AdditionalSettingsClientStateSendVisibility = Visibility.Hidden;
                        returnValues.ExternalMailSettingsVisibility = Visibility.Hidden;
                        returnValues.ValidationFirstGroupHeader = "Download credentials";
                        returnValues.SmtpTab4MailExportVisibility = Visibility.Visible;
                        returnValues.SmtpTab4Visibility = Visibility.Hidden;
                        returnValues.SmtpTab4Location = 1;
                        break;
                    case UpdateSettings.Daily:
                        returnValues.UpdateMethodHeader = "Download credentials";
                        returnValues.ClientStateCheckBoxVisibility = Visibility.Hidden;
                        returnValues.ExternalMailSettingsVisibility = Visibility.Hidden;
                        returnValues.SmtpVisibility = Visibility.Hidden;
                        returnValues.CredentialsVisibility = Visibility.Visible;
                        returnValues.CredentialsGridLocation = new int[] { 1, 1 };
                        returnValues.SmtpGridLocation = new int[] { 1, 3 };
                        returnValues.AdditionalClientStateSendSettingsLocation = 3;
                        returnValues.AdditionalSmtpSettingsLocation = 3;
                        returnValues.NoAdditionalSettingsVisibility = Visibility.Visible;
                        returnValues.AdditionalSettingsVisibility = Visibility.Hidden;
                        returnValues.AdditionalSettingsSmtpVisibility = Visibility.Hidden;
                        returnValues.AdditionalClientStateSendSettingsLocation = 3;
                        returnValues.AdditionalSmtpSettingsLocation = 3;
                        returnValues.AdditionalSettingsClientStateSendVisibility = Visibility.Hidden;
                        returnValues.ExternalMailSettingsVisibility = Visibility.Hidden;
                        returnValues.ValidationFirstGroupHeader = "Download credentials";
                        returnValues.SmtpTab4MailExportVisibility = Visibility.Visible;
                        returnValues.SmtpTab4Visibility = Visibility.Hidden;
                        returnValues.SmtpTab4Location = 1;
                        break;
                    default:
                        break;

                }
                return returnValues;
            }
            catch
            {
                // A failure part way returns the values set so far, and TryLoadData applies them
                // as they stand.
                return returnValues;
            }
        }

        /// <summary>
        /// Fills in defaults for the loaded method and shows the stored credentials.
        /// </summary>
        private void LoadCredentials(EmailUpdatesSettings avEmailUpdateSettings)
        {
            try
            {
                // A null argument leaves both credential sets and the bound fields untouched.
                if (avEmailUpdateSettings == null) return;

                if (avEmailUpdateSettings.UpdateMethodType == UpdateSettings.IMAP ||
                    avEmailUpdateSettings.UpdateMethodType == UpdateSettings.Pop3)
                {
                    if (avEmailUpdateSettings.AdditionalSettings != null && avEmailUpdateSettings.AdditionalSettings.AttachmentExportSettings != null)
                    {
                        // Defaults apply only when the sender filter is empty, and then the
                        // subject filter is overwritten too, even when it held a value.
                        if (string.IsNullOrEmpty(avEmailUpdateSettings.AdditionalSettings.AttachmentExportSettings.SenderFilter))
                        {
                            avEmailUpdateSettings.AdditionalSettings.AttachmentExportSettings.SenderFilter = "updates@avupdates.example";
                            avEmailUpdateSettings.AdditionalSettings.AttachmentExportSettings.SubjectFilter = "AV updates";
                        }
                    }
                }
                else if (avEmailUpdateSettings.UpdateMethodType == UpdateSettings.ExternalMailClient)
                {
                    if (avEmailUpdateSettings.AdditionalSettings != null && avEmailUpdateSettings.AdditionalSettings.UpdateServerSettings != null)
                    {
                        // An empty folder gets a fixed default path, so the folder check has a
                        // value to test.
                        if (string.IsNullOrEmpty(avEmailUpdateSettings.AdditionalSettings.UpdateServerSettings.ExternalMailFolder))
                        {
                            avEmailUpdateSettings.AdditionalSettings.UpdateServerSettings.ExternalMailFolder = @"c:\nod32\TC\file";
                        }
                    }
                }
                else if (avEmailUpdateSettings.UpdateMethodType == UpdateSettings.Daily ||
                         avEmailUpdateSettings.UpdateMethodType == UpdateSettings.Weekly)
                {
                    // The proxy flag is set only for online methods. Under other methods it keeps
                    // its earlier value.
                    EnableIgnoreProxy = avEmailUpdateSettings.IdentificationSettings?.DownloadCredentials?.EnableIgnoreProxy is true;
                }

                // Both sets are kept on show, so a method switch changes what is shown and
                // nothing fills up that was empty; the method decides which one is saved.
                var identification = avEmailUpdateSettings?.IdentificationSettings;
                // Both sets are taken from the stored settings whichever method is loaded, so a
                // later switch can show the other set filled in.
                _mailboxCredentials = (identification?.EmailCredentials?.Username, identification?.EmailCredentials?.Password);
                _downloadCredentials = (identification?.DownloadCredentials?.Username, identification?.DownloadCredentials?.Password);
                // Reset to None so the call below puts the loaded set on show without first saving
                // the bound fields over the sets just read.
                _credentialRole = CredentialRole.None;
                ShowCredentialsOfSelectedMethod();
                // SMTP fields are filled only when authentication is required. Otherwise
                // SmtpUsername and SmtpPassword keep what they held.
                if (avEmailUpdateSettings?.IdentificationSettings is { IsRequiredSmtpAuthentication: true })
                {
                    SmtpUsername = avEmailUpdateSettings?.IdentificationSettings?.SmtpCredentials?.Username;
                    SmtpPassword = avEmailUpdateSettings?.IdentificationSettings?.SmtpCredentials?.Password;
                }
            }
            catch { }
        }

        /// <summary>
        /// A client which has never been configured answers the programmed defaults.
        /// Those count as not stored at all.
        /// </summary>
        private static bool HasConfiguredSettings(EmailUpdatesSettings settings)
        {
            // A method value that is not a defined member counts as not configured.
            if (settings == null || !Enum.IsDefined(typeof(UpdateSettings), settings.UpdateMethodType))
            {
                return false;
            }

            // Example: POP3 with only a vessel name counts as configured, and POP3 with every
            // field blank does not. The folder method needs a folder. Daily and Weekly always
            // count as configured.
            return settings.UpdateMethodType switch
            {
                UpdateSettings.Pop3 or UpdateSettings.IMAP =>
                    !string.IsNullOrWhiteSpace(settings.AdditionalSettings?.UpdateServerSettings?.Address)
                    || !string.IsNullOrWhiteSpace(settings.IdentificationSettings?.EmailCredentials?.Username)
                    || !string.IsNullOrWhiteSpace(settings.IdentificationSettings?.EmailCredentials?.Password)
                    || !string.IsNullOrWhiteSpace(settings.IdentificationSettings?.VesselName),
                UpdateSettings.ExternalMailClient =>
                    !string.IsNullOrWhiteSpace(settings.AdditionalSettings?.UpdateServerSettings?.ExternalMailFolder),
                _ => true
            };
        }
        #endregion
        private void LoadSummarySettingsGridData(EmailUpdatesSettings avEmailUpdateSettings)
        {
            try
            {
                // The parameter holds the stored settings, the old column, and
                // EmailUpdatesSettings holds the new column. At load both are the same object; on
                // tab 4 the old side is a fresh fetch from the server.
                SummarySettings = new ObservableCollection<SummarySetting>();
                // Example: a server answering defaults gives false here, so every old value reads
                // "not set" even when the defaults hold text.
                bool hadSettings = HasConfiguredSettings(avEmailUpdateSettings);

                // Old and new value next to each other only tell something when there was a saved
                // configuration to compare to.
                string Stored(string value)
                {
                    // An empty old value also reads "not set", so a setting that was never filled
                    // is not shown as a blank.
                    return hadSettings && !string.IsNullOrEmpty(value) ? value : "not set";
                }

                var oldMethodText = MethodText(avEmailUpdateSettings?.UpdateMethodType);
                var newMethodText = MethodText(EmailUpdatesSettings?.UpdateMethodType);
                SummarySettings.Add(new SummarySetting
                {
                    SettingName = "Update method",
                    OldValue = Stored(oldMethodText),
                    NewValue = newMethodText
                });
                // The mail switch applies to the mail methods; under an online method
                // a stored ON is shown as switched off.
                if (EmailUpdatesSettings?.UpdateMethodType != UpdateSettings.Daily && EmailUpdatesSettings?.UpdateMethodType != UpdateSettings.Weekly)
                {
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = "Send the client states by mail",
                        OldValue = Stored(avEmailUpdateSettings?.EnableSmtpClientSend == true ? "ON" : "OFF"),
                        NewValue = EmailUpdatesSettings?.EnableSmtpClientSend == true ? "ON" : "OFF"
                    });
                }
                else if (avEmailUpdateSettings?.EnableSmtpClientSend == true)
                {
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = "Send the client states by mail",
                        OldValue = Stored("ON"),
                        NewValue = "OFF (online update sends them to the portal)"
                    });
                }
                if (EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Pop3 || EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.IMAP)
                {

                    // The name comes from the member name in capitals. Example: Pop3 gives "POP3
                    // security" and IMAP gives "IMAP security".
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = EmailUpdatesSettings?.UpdateMethodType.ToString().ToUpper() + " security",
                        OldValue = Stored(EnumText(avEmailUpdateSettings?.AdditionalSettings?.UpdateServerSettings?.SecurityType)),
                        NewValue = EnumText(EmailUpdatesSettings?.AdditionalSettings?.UpdateServerSettings?.SecurityType)
                    });
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = EmailUpdatesSettings?.UpdateMethodType.ToString().ToUpper() + " server",
                        OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.UpdateServerSettings?.Address),
                        NewValue = EmailUpdatesSettings?.AdditionalSettings?.UpdateServerSettings?.Address
                    });
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = EmailUpdatesSettings?.UpdateMethodType.ToString().ToUpper() + " port",
                        OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.UpdateServerSettings?.PortNumber),
                        NewValue = EmailUpdatesSettings?.AdditionalSettings?.UpdateServerSettings?.PortNumber
                    });
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = EmailUpdatesSettings?.UpdateMethodType.ToString().ToUpper() + ": delete exported mails",
                        OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.UpdateServerSettings?.EnableDeleteExportEmails == true ? "ON" : "OFF"),
                        NewValue = EmailUpdatesSettings?.AdditionalSettings?.UpdateServerSettings?.EnableDeleteExportEmails == true ? "ON" : "OFF"
                    });
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = "Subject filter",
                        OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.AttachmentExportSettings?.SubjectFilter),
                        NewValue = EmailUpdatesSettings?.AdditionalSettings?.AttachmentExportSettings?.SubjectFilter
                    });
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = "Sender filter",
                        OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.AttachmentExportSettings?.SenderFilter),
                        NewValue = EmailUpdatesSettings?.AdditionalSettings?.AttachmentExportSettings?.SenderFilter

                    });
                }
                if (IsMailMethodSelected)
                {
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = "Vessel name",
                        OldValue = Stored(avEmailUpdateSettings?.IdentificationSettings?.VesselName),
                        NewValue = EmailUpdatesSettings?.IdentificationSettings?.VesselName
                    });
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = "Unique ID",
                        OldValue = Stored(avEmailUpdateSettings?.IdentificationSettings?.UniqueId),
                        NewValue = EmailUpdatesSettings?.IdentificationSettings?.UniqueId

                    });
                }
                if (EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Pop3 || EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.IMAP)
                {
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = EmailUpdatesSettings?.UpdateMethodType.ToString().ToUpper() + " user name",
                        OldValue = Stored(avEmailUpdateSettings?.IdentificationSettings?.EmailCredentials?.Username),
                        NewValue = EmailUpdatesSettings?.IdentificationSettings?.EmailCredentials?.Username,
                    });
                    // Both columns are masked. An old null password masks to empty and then reads
                    // "not set".
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = EmailUpdatesSettings?.UpdateMethodType.ToString().ToUpper() + " password",
                        OldValue = Stored(MaskStringConverter(avEmailUpdateSettings?.IdentificationSettings?.EmailCredentials?.Password)),
                        NewValue = MaskStringConverter(EmailUpdatesSettings?.IdentificationSettings?.EmailCredentials?.Password),
                    });
                }
                if (EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.ExternalMailClient)
                {
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = "External mail folder",
                        OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.UpdateServerSettings?.ExternalMailFolder),
                        NewValue = EmailUpdatesSettings?.AdditionalSettings?.UpdateServerSettings?.ExternalMailFolder
                    });
                }
                if (EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Daily || EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Weekly)
                {
                    // Where the portal sets the interval, the current one stays.
                    if (PortalSetsInterval())
                    {
                        // Where the portal sets the interval, both columns show the same current
                        // text. Without a stored configuration the old column reads "not set".
                        string current = Helpers.PortalUpdateInterval.FinishText(IsElite(), Helpers.LicenseTypeService.Instance.ServerUpdateMethod);
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "Download interval",
                            OldValue = Stored(current),
                            NewValue = current
                        });
                    }
                    else
                    {
                        // Example: stored Weekly and new Daily give "Every week" and "Every day".
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "Download interval",
                            OldValue = Stored(IntervalText(avEmailUpdateSettings?.UpdateMethodType)),
                            NewValue = IntervalText(EmailUpdatesSettings?.UpdateMethodType)
                        });
                    }
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = "Download user name",
                        OldValue = Stored(avEmailUpdateSettings?.IdentificationSettings?.DownloadCredentials?.Username),
                        NewValue = EmailUpdatesSettings?.IdentificationSettings?.DownloadCredentials?.Username
                    });
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = "Download password",
                        OldValue = Stored(MaskStringConverter(avEmailUpdateSettings?.IdentificationSettings?.DownloadCredentials?.Password)),
                        NewValue = MaskStringConverter(EmailUpdatesSettings?.IdentificationSettings?.DownloadCredentials?.Password)
                    });
                    SummarySettings.Add(new SummarySetting
                    {
                        SettingName = "Ignore the proxy server",
                        OldValue = Stored(avEmailUpdateSettings?.IdentificationSettings?.DownloadCredentials?.EnableIgnoreProxy == true ? "ON" : "OFF"),
                        NewValue = EmailUpdatesSettings?.IdentificationSettings?.DownloadCredentials?.EnableIgnoreProxy == true ? "ON" : "OFF"
                    });
                }
                if (EmailUpdatesSettings?.UpdateMethodType != UpdateSettings.Daily && EmailUpdatesSettings?.UpdateMethodType != UpdateSettings.Weekly)
                {
                    // The same switch as above: only with a mail method.
                    if (EmailUpdatesSettings?.EnableSmtpClientSend ?? false)
                    {
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "SMTP needs a user name and password",
                            OldValue = Stored(avEmailUpdateSettings?.IdentificationSettings?.IsRequiredSmtpAuthentication == true ? "ON" : "OFF"),
                            NewValue = EmailUpdatesSettings?.IdentificationSettings?.IsRequiredSmtpAuthentication == true ? "ON" : "OFF"
                        });
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "SMTP user name",
                            OldValue = Stored(avEmailUpdateSettings?.IdentificationSettings?.SmtpCredentials?.Username),
                            NewValue = EmailUpdatesSettings?.IdentificationSettings?.SmtpCredentials?.Username
                        });
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "SMTP password",
                            OldValue = Stored(MaskStringConverter(avEmailUpdateSettings?.IdentificationSettings?.SmtpCredentials?.Password)),
                            NewValue = MaskStringConverter(EmailUpdatesSettings?.IdentificationSettings?.SmtpCredentials?.Password)
                        });
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "SMTP security",
                            OldValue = Stored(EnumText(avEmailUpdateSettings?.AdditionalSettings?.SmtpSettings?.SecurityType)),
                            NewValue = EnumText(EmailUpdatesSettings?.AdditionalSettings?.SmtpSettings?.SecurityType)

                        });
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "SMTP server",
                            OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.SmtpSettings?.Address),
                            NewValue = EmailUpdatesSettings?.AdditionalSettings?.SmtpSettings?.Address
                        });
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "SMTP port",
                            OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.SmtpSettings?.PortNumber),
                            NewValue = EmailUpdatesSettings?.AdditionalSettings?.SmtpSettings?.PortNumber
                        });
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "Send the client states only when they change",
                            OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.ClientStateSendSettings?.EnableSendOnUpdated == true ? "ON" : "OFF"),
                            NewValue = EmailUpdatesSettings?.AdditionalSettings?.ClientStateSendSettings?.EnableSendOnUpdated == true ? "ON" : "OFF"
                        });
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "Client state sender",
                            OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.ClientStateSendSettings?.EmailSender),
                            NewValue = EmailUpdatesSettings?.AdditionalSettings?.ClientStateSendSettings?.EmailSender
                        });
                        SummarySettings.Add(new SummarySetting
                        {
                            SettingName = "Client state copy to",
                            OldValue = Stored(avEmailUpdateSettings?.AdditionalSettings?.ClientStateSendSettings?.EmailCC),
                            NewValue = EmailUpdatesSettings?.AdditionalSettings?.ClientStateSendSettings?.EmailCC
                        });
                    }
                }

            }
            catch { }
        }

        #region tab change event
        public async Task RefreshTabItems(object param)
        {
            try
            {
                // The Next press that a step block has already answered does nothing more.
                if (_stepBlocked)
                {
                    _stepBlocked = false;
                    return;
                }

                // Under an online method the client-state part is hidden when tab 1 is handled.
                if (ActiveTab == 1 && (EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Daily || EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Weekly))
                {
                    AdditionalSettingsClientStateSendVisibility = Visibility.Hidden;
                }

                if (ActiveTab == 3)
                {
                   
                    // Each visit to the test step starts with an empty result and a new
                    // generation, so results from an earlier visit are dropped.
                    ClearTestResult();
                    // External mail has no server to test, so its folder is checked right away.
                    if (EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.ExternalMailClient)
                    {
                        // The folder is checked at once on the test step; for the other methods
                        // the test waits for a press.
                        ValidateCredentials();
                    }
                }
                if(ActiveTab == 4)
                {
                    // The old column comes from a fresh fetch, not from _storedSettings. A null
                    // answer makes every old value read "not set".
                    var updatedEmailUpdateSettings = await _emailUpdateService.GetEmailUpdateSettings();
                    // The entered credentials go into the settings, so the new values show what will be saved.
                    FinalizeCredentials();
                    LoadSummarySettingsGridData(updatedEmailUpdateSettings);
                    await LicenseTypeService.Instance.InitializeAsync();
                    // Runs after the license refresh, so the warning uses the current license.
                    UpdateLicenseDowngradeWarning();
                }
                if(ActiveTab == 5)
                {
                    SaveErrorMessage = string.Empty;
                    await LicenseTypeService.Instance.InitializeAsync();
                    // Saves without writing to the output box. The result decides between closing
                    // and going back.
                    var result = await SubmitAVDetails();
                    if (result.Item1)
                    {
                        // Marked closed before the close, so a test still on its way starts no
                        // rerun.
                        _closed = true;
                        CloseHost(param);
                    }
                    else
                    {
                        // Back to the summary tab, where SaveErrorMessage shows the reason.
                        ActiveTab = 4;
                        SaveErrorMessage = "Saving settings failed: " + result.Item2;
                    }
                }
              

            }
            catch { }


        }
        #endregion
        public string MaskStringConverter(string stringToConvert)
        {
            try
            {
                // Example: "abc" becomes "***". Null or empty gives an empty string, which Stored
                // then turns into "not set".
                if (string.IsNullOrEmpty(stringToConvert))
                    return string.Empty;

                int length = stringToConvert.Length;
                if (length == 0)
                    return string.Empty;

                return new string('*', length);
            }
            catch
            {
                return string.Empty;
            }
        }
       /// <summary>
       /// CheckBox smpt client send change event
       /// </summary>
       /// <param name="parameter"></param>
        private void CheckBoxSmptClientSend(object parameter)
        {
            try
            {
                // Example: stored false with the checkbox passing true shows the SMTP parts, and
                // stored true hides nothing, whatever the parameter. A parameter that is not a
                // bool counts as false.
                var enableSmtpClientSend = EmailUpdatesSettings?.EnableSmtpClientSend is true || (parameter is bool checkboxValue && checkboxValue);
                // Under an online method the SMTP, external-mail and tab-4 parts are made Visible,
                // and the client-state part is collapsed, whatever the switch.
                if (EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Daily || EmailUpdatesSettings?.UpdateMethodType == UpdateSettings.Weekly)
                {
                    AdditionalSettingsClientStateSendVisibility = Visibility.Collapsed;
                    AdditionalSettingsSmtpVisibility = Visibility.Visible;
                    SmtpVisibility = Visibility.Visible;
                    SmtpTab4Visibility = Visibility.Visible;
                    ExternalMailSettingsVisibility = Visibility.Visible;
                }
                else
                {
                    // For the mail methods, off means Collapsed, so these parts take no room in
                    // the layout.
                    AdditionalSettingsClientStateSendVisibility = enableSmtpClientSend ? Visibility.Visible : Visibility.Collapsed;
                    AdditionalSettingsSmtpVisibility = enableSmtpClientSend ? Visibility.Visible : Visibility.Collapsed;
                    SmtpVisibility = enableSmtpClientSend ? Visibility.Visible : Visibility.Collapsed;
                    SmtpTab4Visibility = enableSmtpClientSend ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch { }
        }
    }
}
