/*
 * Drives a single window that collects content packages, installs them one at a time on a worker
 * thread, and reports progress and log output. The constructor loads game info and localized
 * strings, wires the installer progress events and the log listener, and parses the command line
 * into list rows. It then either connects to the background update service or, in auto mode,
 * queues and starts installs at once. Each list row's Tag holds its InstallerEntry, whose status,
 * file name, request id and manifest state every handler reads and updates. An entry moves from
 * READY_TO_INSTALL to QUEUED, INSTALLING, then INSTALLED or ERROR, and failure counts decide at
 * close whether the log is saved and warnings are shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Windows.Forms;
using System.Threading;

using MivoVel.Engine;
using MivoVel.Engine.Content;
using MivoVel.Engine.Diagnostics;
using MivoVel.Engine.Networking;
using MivoVel.Engine.Utilities;

namespace DAContentInstaller
{
    /// <summary>
    /// Owns the content list, the install queue and the progress bars. Installs run one at a time:
    /// StartInstall executes on a thread-pool thread via BeginInvoke, while everything that touches
    /// controls is marshalled back to the UI thread with Invoke. StartInstall itself reads
    /// m_GameInfo and _contentInstaller, writes archive fields of _progressBarDataMultiSource and
    /// increments m_nVersionFailures from that worker thread.
    /// </summary>
    public class MainForm : Form
    {
      // Callback delegates
      public delegate InstallerEntry InstallDelegate(InstallerEntry entry);
      /// <summary>
      /// Signature for handing a finished entry from the worker back to the UI thread;
      /// OnNotifyUIThreadInstallComplete matches it so it can re-invoke itself through
      /// Control.Invoke.
      /// </summary>
      public delegate void InstallCompleteDelegate(InstallerEntry entryResult);
      /// <summary>
      /// Matches AddLogEntry so a log line written from another thread can be re-posted onto the UI
      /// thread.
      /// </summary>
      public delegate void LogEntryDelegate(string sEntry);

      /// <summary>
      /// Handler for one command-line switch. It receives the whole argument array and the index
      /// just after the switch, and returns how many following arguments it consumed so
      /// ReadCommandLineArgs can skip past them; returning 0 means the switch takes no values.
      /// </summary>
      private delegate int CommandArgParser(string[] sArgs, int nStartOffset);

      /// <summary>
      /// Maps a switch name, lowercased and with its leading dash removed, to a command; filled
      /// once in the constructor from the ARG_ constants.
      /// </summary>
      private Dictionary<string, eCommandLineCommands>  m_commandMap;
      /// <summary>
      /// Per-command parsers. Every command in m_commandMap needs an entry here, otherwise
      /// ReadCommandLineArgs recognises the switch but treats it as taking no values.
      /// </summary>
      private Dictionary<eCommandLineCommands, CommandArgParser> m_commandArgParserMap;

      // Fields
      private Queue<InstallerEntry> m_installQueue;
      /// <summary>
      /// Set by -auto. Disables all buttons, chains installs without user action and closes the
      /// form once no further install can be launched.
      /// </summary>
      private bool m_bAutoMode = false;
      /// <summary>
      /// Set by -restartgame; OnClosing then starts the game executable.
      /// </summary>
      private bool m_bRestartGame = false;
      /// <summary>
      /// True from the moment an install is dispatched until its completion reaches the UI thread;
      /// LaunchQueuedInstall refuses to start a second install while it is set.
      /// </summary>
      private bool m_bInstallActive = false;
      /// <summary>
      /// Set when the user presses Install; from then on every completed install tries to launch
      /// the next queued entry. No code in this form sets it back to false.
      /// </summary>
      private bool m_bStartNextInstallWhenComplete = false;
      /// <summary>
      /// Incremented once per entry that ends in ERROR; a nonzero value at close saves the log and
      /// shows a failure message.
      /// </summary>
      private int  m_nInstallFailures = 0;
      /// <summary>
      /// Counts packages whose required game version check warned; incremented on the install
      /// worker thread. A nonzero value at close saves the log and shows a version warning.
      /// </summary>
      private int  m_nVersionFailures = 0;

      // Members
      private bool                       m_bRequiresDAU = false;
      /// <summary>
      /// Client for the background update service; created only when a -rqst switch was parsed, so
      /// every use is guarded by a null check.
      /// </summary>
      private HighLevelClient            _highLevelClient = null;
      /// <summary>
      /// Performs extraction and installation; its three progress events are hooked to the handlers
      /// below in the constructor.
      /// </summary>
      private ContentInstaller           _contentInstaller = null;
      /// <summary>
      /// Combines per-archive progress for the total bar. TryQueueInstalls resets it and sets
      /// Divisions to the queue length, and LaunchQueuedInstall marks each new archive start.
      /// </summary>
      private ProgressBarDataMultiSource _progressBarDataMultiSource = null;
      /// <summary>
      /// Settings file read once in the constructor for its Locale key.
      /// </summary>
      private IniFile                    m_DAIniFile = null;
      /// <summary>
      /// Localized strings for every control caption and message box, loaded from the XML found by
      /// FindUpdaterXMLPath.
      /// </summary>
      private Localization               m_locStrings = null;
      /// <summary>
      /// Holds formatted log lines produced while LogText is still null; AddLogEntry flushes it on
      /// the next entry once the control exists, and SaveLog also writes whatever is left in it.
      /// </summary>
      private List<string>               m_logBuffer;  // buffer if log text field is set
      /// <summary>
      /// Supplies the game install path and executable version. If construction or Init throws, the
      /// error is logged and startup continues.
      /// </summary>
      private DAGameInfo                 m_GameInfo;

      /// <summary>
      /// Subitem indices in each ContentList row; the order must match the columns added in
      /// InitializeComponent and the SubItems.Add order in both CreateInstallerEntry overloads.
      /// </summary>
      private enum eColumns
      {
         CONTENTLIST_COL_ID        = 0,
         CONTENTLIST_COL_ZIPNAME   = 1,
         CONTENTLIST_COL_STATUS    = 2,
      }

      /// <summary>
      /// COMMAND_UNKNOWN is 0, so it is also the value a failed dictionary lookup leaves in
      /// ParseCommand.
      /// </summary>
      private enum eCommandLineCommands
      {
         COMMAND_UNKNOWN = 0,
         COMMAND_REQUEST,
         COMMAND_FILE,
         COMMAND_AUTO,
         COMMAND_RESTARTGAME,
      }

      // Command line commands
      private const string ARG_RQST        = "rqst";
      /// <summary>
      /// Switch names are compared after ParseCommand strips the dash and lowercases, so these must
      /// stay lowercase.
      /// </summary>
      private const string ARG_FILE        = "file";
      private const string ARG_AUTO        = "auto";
      private const string ARG_RESTARTGAME = "restartgame";

      /// <summary>
      /// Per-user folder under the Documents folder; used for the settings file, passed to the
      /// content installer and to the update service, and where failure logs are written at close.
      /// </summary>
      private string       m_sMyDocsPath   = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\IxvaNia\\Dragon Age";

      /// <summary>
      /// Order matters here: localization must be loaded before LocalizeForm and any message box,
      /// and the command line must be parsed before the service or auto branch because it sets
      /// m_bRequiresDAU and m_bAutoMode and adds the rows those branches then queue.
      /// </summary>
      public MainForm(GenericLog log)
      {
         // Log info about PC
         AppSettings.LogSettings();

         // A failure here is logged but not fatal; the XML search then falls back to folders near
         // the executable.
         try
         {
            m_GameInfo = new DAGameInfo();
            m_GameInfo.Init();
         }
         catch (Exception e)
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error creating DAGameInfo: " + e.ToString());
         }

         // Try to load localization XML
         m_locStrings = new Localization();
         m_logBuffer  = new List<string>();

         // Receives the error text from Load when loading fails; nothing later reads it.
         string sLocError = string.Empty;
         // Any exception in language or XML loading is logged and setup continues.
         try
         {
            string sLanguage = string.Empty;

            // Set default language
            m_locStrings.Language = "en";

            // Read language
            m_DAIniFile = new IniFile(m_sMyDocsPath + "\\Settings\\DragonAge.ini");

            // A missing or unreadable settings file leaves the language at the default set above.
            if (m_DAIniFile.Load() == false)
            {
               // need to localize this but warn of log
               LogMessageGenerator.Generate(this, EventLogEntryType.Warning, "Couldn't load DragonAge.ini file from: " + m_sMyDocsPath + "\\Settings\\DragonAge.ini");
            }
            else
            {
               bool bFoundLanguage = m_DAIniFile.TryGetValue("Locale", out sLanguage);

               // could be in full form of fr-FR or fr-CA so parse and get 2 character language only, no caps
               int index = bFoundLanguage ? sLanguage.IndexOf('-') : -1;
               if (index != -1)
               {
                  m_locStrings.Language = sLanguage.Substring(0, index).ToLower();
               }
            }

            // Searches several folders in turn and returns an empty string when none holds the
            // file.
            string sXMLPath = FindUpdaterXMLPath();

            // Short-circuits, so Load is only attempted with a non-empty path.
            bool bLoadedXML = (!string.IsNullOrEmpty(sXMLPath) && m_locStrings.Load(sXMLPath, out sLocError));
            if (bLoadedXML == false)
            {
               this.Close();
               return;
            }

            LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Localization file " + sXMLPath + " loaded.");

            // LanguageOK reports whether the chosen language is usable in the loaded XML; a
            // failure is only logged and the form still starts.
            if (m_locStrings.LanguageOK() == true)
            {
               LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Language set to: " + m_locStrings.Language);
            }
            else
            {
               LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't set language to: " + m_locStrings.Language + ".  It may not be a valid language in \"MivoVel.xml\".");
            }
         }
         catch (Exception ex)
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't load localization xml or language. Error: " + ex.ToString());
         }
         

         // Setup
         m_commandMap = new Dictionary<string, eCommandLineCommands>();
         m_commandArgParserMap = new Dictionary<eCommandLineCommands, CommandArgParser>();
         // Entries waiting to be installed, in the order they were queued; only
         // LaunchQueuedInstall dequeues.
         m_installQueue = new Queue<InstallerEntry>();
         
         // Setup command map
         m_commandMap.Add(ARG_RQST, eCommandLineCommands.COMMAND_REQUEST);
         m_commandMap.Add(ARG_FILE, eCommandLineCommands.COMMAND_FILE);
         m_commandMap.Add(ARG_AUTO, eCommandLineCommands.COMMAND_AUTO);
         m_commandMap.Add(ARG_RESTARTGAME, eCommandLineCommands.COMMAND_RESTARTGAME);

         // Setup arg parsers
         m_commandArgParserMap.Add(eCommandLineCommands.COMMAND_REQUEST, ParseArgsRequest);
         m_commandArgParserMap.Add(eCommandLineCommands.COMMAND_FILE, ParseArgsFile);
         m_commandArgParserMap.Add(eCommandLineCommands.COMMAND_AUTO, ParseArgsAuto);
         m_commandArgParserMap.Add(eCommandLineCommands.COMMAND_RESTARTGAME, ParseArgsRestartGame);

         // Setup content installer
         _contentInstaller = new ContentInstaller(m_sMyDocsPath);
         // Extraction and installation run on the worker thread, so these events arrive there and
         // each handler marshals itself to the UI thread.
         _contentInstaller.AddManifestProgressHandler(ManifestProgressEventHandler);
         _contentInstaller.AddExtractProgressHandler(ExtractProgressEventHandler);
         _contentInstaller.AddInstallProgressHandler(InstallProgressEventHandler);
         _progressBarDataMultiSource = new ProgressBarDataMultiSource();

         // Create the installer GUI
         InitializeComponent();

         // Localize controls
         LocalizeForm();

         // Sync existing events
         // Note: This is needed in case the log has captured events prior to listening.
         for (int i = 0; i < log.Events.Count; i++)
         {
            LogMessageEventHandler(log.Events[i]);
         }

         // Setup log event listener
         log.AddListener(LogMessageEventHandler);

         // Parse command line args
         ReadCommandLineArgs();

         totalProgressBar.Minimum = 0;
         // The total bar spans 0 to 500, and values from _progressBarDataMultiSource.GetValue are
         // assigned to it directly; ProgressBar.Value throws for anything outside that range.
         totalProgressBar.Maximum = 500;

         // Request ids on the command line mean entries must be resolved through the service; auto
         // mode alone installs the rows already listed.
         if (m_bRequiresDAU)
         {
            _highLevelClient = new HighLevelClient();

            // Stays false unless Connect succeeds and the handler and configuration are sent; any
            // exception along the way also leaves it false.
            bool bSuccess = false;
            // Connect to the service.
            try
            {
               // Make sure the service is running
               if(_highLevelClient.IsServiceRunning() == false)
               {
                  _highLevelClient.StartService();
               }

               // Connect to the running service
               if (_highLevelClient.Connect() == true)
               {
                  // Install handler for DAU packets
                  _highLevelClient.RegisterPacketHandler(HandlePacket);

                  // Send configuration data to the DAU so we're in sync
                  _highLevelClient.SendMsgConfigure(m_sMyDocsPath);

                  bSuccess = true;
               }
            }
            catch (Exception)
            {
            }

            // Without a connection no packet arrives, so rows created from request ids stay in
            // PREPARING.
            if (bSuccess == false)
            {
               MessageBox.Show(m_locStrings.Get("DAU_MSGBOX_MSG_COULDNT_CONNECT_TO_SERVICE") + " MivoVelSvc. " + m_locStrings.Get("DAU_MSGBOX_MSG_IS_THE_SERVICE_RUNNING"));
            }
         }
         else if (m_bAutoMode)
         {
            // We're not doing any robust installs so try to queue what we have
            TryQueueInstalls(false);
            // Starts the first queued entry; the completion handler chains the rest in auto mode
            // and closes the form when nothing remains.
            LaunchQueuedInstall();
         }

         // Disables every button in auto mode, otherwise sets the Install button from the current
         // selection.
         UpdateGUIEnabledStates();
      }

      /// <summary>
      /// Tries four locations in order and returns the first that exists: the data folder under the
      /// game install path, the data folder under the parent of the executable's folder, the
      /// executable's own folder, then the current working directory. Each miss or exception is
      /// logged and the search moves on; an empty string means the file was found nowhere.
      /// </summary>
      private string FindUpdaterXMLPath()
      {
         string sXMLPath = string.Empty;

         try
         {
            // Throws if m_GameInfo is null, which the catch below turns into a logged miss.
            sXMLPath = m_GameInfo.InstallPath + Path.DirectorySeparatorChar + AppSettings.DA_UPDATER_LOCALIZATION_XML_FOLDER + Path.DirectorySeparatorChar + AppSettings.DA_UPDATER_LOCALIZATION_XML_FILENAME;

            // check if file exists
            FileInfo fileinfo = new FileInfo(sXMLPath);

            if (fileinfo.Exists == true)
            {
               return sXMLPath;
            }
         }
         catch (Exception e)
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error checking for updater xml in DAInstallFolder. error: " + e.ToString());
         }
         // Reached both on a plain miss and after an exception, so a check that throws logs two
         // lines.
         LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't find updater xml in <DAInstallFolder>\\data\\MivoVel.xml");

         try
         {
            DirectoryInfo dirinfo = new DirectoryInfo(Application.StartupPath);

            // Parent is null for a root folder, which throws here and is caught as a miss.
            if (dirinfo.Parent.Exists == true)
            {
               sXMLPath = dirinfo.Parent.FullName + Path.DirectorySeparatorChar + AppSettings.DA_UPDATER_LOCALIZATION_XML_FOLDER + Path.DirectorySeparatorChar + AppSettings.DA_UPDATER_LOCALIZATION_XML_FILENAME;

               FileInfo fileinfo = new FileInfo(sXMLPath);
               if (fileinfo.Exists == true)
               {
                  return sXMLPath;
               }
            }
         }
         catch (Exception e)
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error checking for updater xml in MivoVel.exe directory + ..\\data. error:" + e.ToString());
         }
         LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't find updater xml in MivoVel.exe directory + ..\\data.");

         try
         {
            sXMLPath = Application.StartupPath + Path.DirectorySeparatorChar + AppSettings.DA_UPDATER_LOCALIZATION_XML_FILENAME;

            FileInfo fileinfo = new FileInfo(sXMLPath);
            if (fileinfo.Exists == true)
            {
               return sXMLPath;
            }
         }
         catch (Exception e)
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error checking for updater xml in MivoVel.exe directory. error:" + e.ToString());
         }
         LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't find updater xml in MivoVel.exe directory.");

         try
         {
            // This code should really only be hit on dev machines that aren't part of normal process
            // so trying to find files in current directory and it's subs is a bit dicey since it may
            // cause changes in behavior depending on the current user directory
            sXMLPath = System.Environment.CurrentDirectory + Path.DirectorySeparatorChar + AppSettings.DA_UPDATER_LOCALIZATION_XML_FILENAME;

            FileInfo fileinfo = new FileInfo(sXMLPath);
            if (fileinfo.Exists == true)
            {
               return sXMLPath;
            }
         }
         catch (Exception e)
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Error checking for updater xml in current working directory " + System.Environment.CurrentDirectory + ". error:" + e.ToString());
         }
         LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't find updater xml in current working directory.");

         return string.Empty;
      }

      /// <summary>
      /// Replaces the designer's fixed captions with localized strings; it must run after
      /// InitializeComponent has created the controls.
      /// </summary>
      private void LocalizeForm()
      {
         SelectZipsButton.Text = m_locStrings.Get("DAU_BUTTON_SELECT_DAZIPS");

         ElementId.Text = m_locStrings.Get("DAU_INSTALL_COLUMN_ID");
         ContentName.Text = m_locStrings.Get("DAU_INSTALL_COLUMN_CONTENT_NAME");
         ContentStatus.Text = m_locStrings.Get("DAU_INSTALL_COLUMN_STATUS");

         InstallButton.Text = m_locStrings.Get("DAU_BUTTON_INSTALL_SELECTED");

         tabPage1.Text = m_locStrings.Get("DAU_INSTALL_TAB_HEADER");
         tabPage2.Text = m_locStrings.Get("DAU_LOG_TAB_HEADER");

         SaveLogButton.Text = m_locStrings.Get("DAU_BUTTON_SAVE_LOG");
         ClearLogButton.Text = m_locStrings.Get("DAU_BUTTON_CLEAR_LOG");

         this.Text = m_locStrings.Get("DAU_TITLE");

      }

      /// <summary>
      /// Receives every packet from the service; the packet object arrives as sender and its type
      /// picks the branch. Whatever the type, ready entries are queued afterwards, and in auto mode
      /// installing starts only once every row in the list has been queued.
      /// </summary>
      private void HandlePacket(object sender, EventArgs e)
      {
         // New packet from MivoVelSvc
         // Check what type it is and update the GUI appropriately
         if (sender is ControlPacketManifestReady)
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Received Manifest Ready Message from MivoVelSvc");
            if (_highLevelClient != null)
            {
               // Asks for the manifest and, right after, one zip file name per request row; the
               // answers come back as separate packets handled below.
               _highLevelClient.SendMsgRequestManifest();
               RequestFilenames();  // send zipfile request now for each
            }
            else
            {
               LogMessageGenerator.Generate(this, EventLogEntryType.Error, "DAU not available when attempting manifest request!");
            }
         }
         else if (sender is ControlPacketContentManifestEntry)
         {
            ControlPacketContentManifestEntry msgEntry = (ControlPacketContentManifestEntry)sender;
            if (m_bAutoMode == true)
            {
               LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Received Manifest Entry Update for: " + msgEntry.RequestId + ", " + msgEntry.ContentID + ", " + msgEntry.State);
            }
            // Stores the state as an int; TrySetReady treats -1 in ManifestState as not yet known.
            UpdateManifestState(msgEntry.RequestId, (int)(msgEntry.State));
            // A row becomes ready only once both this state and a file name have arrived, in
            // whichever order the packets come.
            TrySetReady(msgEntry.RequestId);
         }
         else if (sender is ControlPacketZipFilenameResponse)
         {
            ControlPacketZipFilenameResponse msgResponse = (ControlPacketZipFilenameResponse)sender;
            LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Received Zip Filename Response: " + msgResponse.RequestId + ", " + msgResponse.ZipFilename);
            // The file name arrives independently of the manifest state, so readiness is checked
            // again here.
            UpdateFilename(msgResponse.RequestId, msgResponse.ZipFilename);
            TrySetReady(msgResponse.RequestId);
         }

         // Queues every READY_TO_INSTALL row, not only the one this packet touched.
         TryQueueInstalls(false);

         // Compares against all rows, so a single row still waiting for data holds back every
         // install; for example, three rows with two queued keep waiting.
         if (m_bAutoMode == true &&
             m_installQueue.Count == ContentList.Items.Count)
         {
            LaunchQueuedInstall();
         }
      }

      /// <summary>
      /// Try to set a ready to install state based on wheteher a request has all the info is needs
      /// </summary>
      /// <param name="nRequestId"> Request ID to set status based on</param>
      private void TrySetReady(int nRequestId)
      {
         // Try to find the ID internally
         foreach (ListViewItem item in ContentList.Items)
         {
            InstallerEntry entry = (InstallerEntry)item.Tag;
            // Both pieces must have arrived: a file name from the zip filename response and a
            // manifest state from the manifest entry packet. The break stops at the first row with
            // this id.
            if (entry != null &&
                entry.RequestId == nRequestId &&
                entry.Filename != string.Empty &&
                entry.ManifestState != -1)
            {
               // Update the status
               entry.Status = InstallerEntry.eStatus.READY_TO_INSTALL;

               // Update the Content List
               item.SubItems[(int)eColumns.CONTENTLIST_COL_STATUS].Text = entry.StatusString;
               break;
            }
         }
      }

      /// <summary>
      /// Called when install requirements are met and prior to install
      /// This will queue any entries that are ready for install
      /// </summary>
      private void TryQueueInstalls(bool bSelectedOnly)
      {
         // Resetting here restarts the total bar for each batch; Divisions is set after queueing
         // to the full queue length, which includes entries queued by earlier calls.
         _progressBarDataMultiSource.Reset();

         ICollection listViewItemEntries;
         // The Install button passes true so only the user's selection is queued; the service and
         // auto paths pass false to sweep all rows.
         if (bSelectedOnly == false)
         {
            listViewItemEntries = ContentList.Items;
         }
         else
         {
            listViewItemEntries = ContentList.SelectedItems;
         }

         foreach (ListViewItem item in listViewItemEntries)
         {
            InstallerEntry entry = (InstallerEntry)item.Tag;
            if (entry != null)
            {
               // Only READY_TO_INSTALL rows are taken, and queuing flips them to QUEUED, so a
               // repeated call skips rows already waiting.
               if (entry.Status == InstallerEntry.eStatus.READY_TO_INSTALL)
               {
                  // FILENAME entries are queued as soon as they have a file name to install from.
                  if (entry.Type == InstallerEntry.eType.FILENAME &&
                      entry.Filename != string.Empty)
                  {
                     // Queue it up
                     m_installQueue.Enqueue(entry);
                     entry.Status = InstallerEntry.eStatus.QUEUED;
                     UpdateContentListItemForEntry(item, entry);
                  }

                  // CONTENTID entries also need the service to report the package as extracted or
                  // installed.
                  if (entry.Type == InstallerEntry.eType.CONTENTID)
                  {
                     // Queue it up if we have an extracted zip
                     if (entry.ManifestState == (int)ContentManifestState.ConsumeSuccess ||
                         entry.ManifestState == (int)ContentManifestState.ExtractSuccess)
                     {
                        m_installQueue.Enqueue(entry);
                        entry.Status = InstallerEntry.eStatus.QUEUED;
                        UpdateContentListItemForEntry(item, entry);
                     }
                  }
               }
            }
         }

         _progressBarDataMultiSource.Divisions = m_installQueue.Count;
      }

      /// <summary>
      /// Finds the row whose Tag equals this entry and refreshes its name and status cells; nothing
      /// happens for null or for an entry no longer in the list.
      /// </summary>
      private void UpdateContentListItemForEntry(InstallerEntry a_entry)
      {
         foreach (ListViewItem item in ContentList.Items)
         {
            InstallerEntry entry = (InstallerEntry)item.Tag;
            if (entry != null && a_entry != null)
            {
               if (entry == a_entry)
               {
                  UpdateContentListItemForEntry(item, entry);
                  break;
               }
            }
         }
      }

      /// <summary>
      /// Shows only the file's name without its folder, e.g. C:\mods\pack.dazip shows pack.dazip.
      /// </summary>
      private void UpdateContentListItemForEntry(ListViewItem item, InstallerEntry entry)
      {
         if (item != null && entry != null)
         {
            FileInfo fileinfo = new FileInfo(entry.Filename);
            item.SubItems[(int)eColumns.CONTENTLIST_COL_ZIPNAME].Text = fileinfo.Name;
            item.SubItems[(int)eColumns.CONTENTLIST_COL_STATUS].Text = entry.StatusString;
         }
      }

      /// <summary>
      /// Launches a dequeued install
      /// </summary>
      /// <returns>true if an install is launched</returns>
      private bool LaunchQueuedInstall()
      {
         // Returns false when the queue is empty or an install is already running; auto mode
         // treats false as the signal to close.
         bool bResult = false;
         if (m_installQueue.Count > 0 &&
             m_bInstallActive == false)
         {
            // Start up an install with as async callback
            InstallerEntry installerEntry = m_installQueue.Dequeue();
            // Status and row change on the UI thread before the worker starts, so the list shows
            // INSTALLING immediately.
            installerEntry.Status = InstallerEntry.eStatus.INSTALLING;
            UpdateContentListItemForEntry(installerEntry);

            _progressBarDataMultiSource.OnNewInstallStart();

            InstallDelegate delegateStartInstall = new InstallDelegate(StartInstall);
            // BeginInvoke runs StartInstall on a pool thread and calls EndInstall there when it
            // returns. Setting m_bInstallActive after this call is still in order, because the
            // completion clears it through Invoke on this UI thread, which cannot run until this
            // method returns.
            delegateStartInstall.BeginInvoke(installerEntry, new AsyncCallback(EndInstall), null);

            // Make sure we aren't installing something else too
            m_bInstallActive = true;
            bResult = true;

            UpdateGUIEnabledStates();
         }

         return bResult;
      }
    
      /// <summary>
      /// Starts the install process
      /// Note: this is also executed within an async callback
      /// </summary>
      /// <param name="entry">GUI entry associated with the install</param>
      /// <returns>GUI entry associated with the install (necessary for async)</returns>
      private InstallerEntry StartInstall(InstallerEntry entry)
      {
         // Runs on the worker thread: it touches no controls directly, and the progress events it
         // triggers are marshalled by their handlers.
         bool bExtractOk = false;
         bool bInstallOk = false;

         FileInfo fileinfo = new FileInfo(entry.Filename);
         // Reads the package's install metadata; its Error field decides below whether extraction
         // is attempted at all.
         InstallInfo     installinfo = _contentInstaller.GetInstallInfo(entry.Filename);

         bool bValidVersionCompare = false;
         // With these defaults, a version check that throws raises no warning and installation
         // goes ahead.
         int nVersionCallResult = 0;
         try
         {
            nVersionCallResult = InstallInfo.IsVersionGreater(installinfo.GameVersionRequired, m_GameInfo.ExeMajorMinorVersion, out bValidVersionCompare);
         }
         catch (Exception e)
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't check game version required for: " + entry.Filename + " (version required reported as: " + installinfo.GameVersionRequired + "), error: " + e.ToString());
         }

         // warn if the content requires a newer game version than the one installed
         if (bValidVersionCompare && nVersionCallResult > 0)
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Warning, entry.Filename + " requires Dragon Age version " + installinfo.GameVersionRequired + " and only " + m_GameInfo.ExeMajorMinorVersion + " is installed.");
            // The version warning is only counted and never stops the install; the total is
            // reported once at close.
            m_nVersionFailures++;
         }

         // An error while reading the package skips both steps, leaving bInstallOk false so the
         // entry ends as ERROR.
         if (installinfo.Error == InstallInfo.eErrors.ERR_NONE)
         {
            // An entry the service already extracted skips extraction; the archive counters are
            // then set to full so the total bar treats that stage as complete.
            if (entry.ManifestState != (int)ContentManifestState.ExtractSuccess)
            {
               bExtractOk = _contentInstaller.ExtractContent(installinfo);
            }
            else
            {
               bExtractOk = true;
               _progressBarDataMultiSource.CurrentArchiveSize = installinfo.ArchiveSize;
               _progressBarDataMultiSource.CurrentArchiveBytesRead = installinfo.ArchiveSize;
            }

            // A failed extract leaves bInstallOk false, so installation is not attempted.
            if (bExtractOk == true)
            {
               bInstallOk = _contentInstaller.InstallContent(installinfo, false);
            }
         }
         else
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Install Error for: " + entry.Filename + ", Error: " + installinfo.ErrorString);
         }

         if (bInstallOk == false)
         {
            entry.Status = InstallerEntry.eStatus.ERROR;
         }
         else
         {
            entry.Status = InstallerEntry.eStatus.INSTALLED;
         }

         // Returned through EndInvoke so EndInstall receives the same entry with its final status.
         return entry;
      }

      /// <summary>
      /// Called when the install operation is complete.
      /// </summary>
      /// <param name="result">The IAsyncResult object containing the result of the operation.</param>
      private void EndInstall(IAsyncResult result)
      {
         // get the delegate hooked up to the install
         InstallDelegate installDelegate = (InstallDelegate)((AsyncResult)result).AsyncDelegate;

         // tell the async operation to complete
         InstallerEntry installerEntryResponse = installDelegate.EndInvoke(result);

         // update new GUI state (front end item and flip to new instance so we can start another install
         InstallCompleteDelegate installCompleteDelegate = new InstallCompleteDelegate(OnNotifyUIThreadInstallComplete);
         // Called synchronously on the pool thread; the target sees InvokeRequired and blocks this
         // thread until the UI thread has processed the completion.
         installCompleteDelegate.Invoke(installerEntryResponse);
      }

      /// <summary>
      /// Called when the install or update operation is completely finished and the UI thread can be updated again
      /// </summary>
      private void OnNotifyUIThreadInstallComplete(InstallerEntry entryResult)
      {
         // From the pool thread this re-enters itself through Invoke, which blocks until the UI
         // thread has run the else branch.
         if (InvokeRequired == true)
         {
            // Switch to main thread
            InstallCompleteDelegate installDelegate = new InstallCompleteDelegate(OnNotifyUIThreadInstallComplete);
            Invoke(installDelegate, new object[] { entryResult });
         }
         else
         {
            // Update the content item that was installed
            UpdateContentListItemForEntry(entryResult);

            // Mark as nomore active installs
            m_bInstallActive = false;

            // Update buttons
            UpdateGUIEnabledStates();

            // Send a new status update
            if (entryResult.Status == InstallerEntry.eStatus.INSTALLED && entryResult.RequestId != -1)
            {
               // Mark as Consumed    
               if (_highLevelClient != null)
               {
                  // Reports the outcome back under the same request id the service supplied when
                  // the row was created.
                  _highLevelClient.SendMsgExternalConsume(entryResult.RequestId, (int)(ContentManifestState.ConsumeSuccess));
               }
            }

            // if there was a request and it was an error then send it back to original sender
            else if (entryResult.Status == InstallerEntry.eStatus.ERROR && entryResult.RequestId != -1)
            {
               // Send error back to DAU
               if (_highLevelClient != null)
               {
                  _highLevelClient.SendMsgExternalConsume(entryResult.RequestId, (int)(ContentManifestState.ConsumeFail));
               }
            }

            if (entryResult.Status == InstallerEntry.eStatus.ERROR)
            {
               m_nInstallFailures = m_nInstallFailures + 1;
            }

            // test to see if we can launch another one; in auto mode close down when nothing is left
            if (m_bStartNextInstallWhenComplete == true || m_bAutoMode == true)
            {
               // Since m_bInstallActive was just cleared, false here means the queue is empty; in
               // auto mode that closes the form, which runs OnClosing's log and restart handling.
               bool bResult = LaunchQueuedInstall();
               if (m_bAutoMode == true && bResult == false)
               {
                  this.Close();
               }
            }
         }
      }

      protected override void OnClosing(CancelEventArgs e)
      {
         base.OnClosing(e);

         // The log file name carries the current local time formatted as yyyyMMdd_HHmmss; the file
         // is written only when an install or version failure was counted.
         string sLogFile = m_sMyDocsPath + Path.DirectorySeparatorChar + string.Format("MivoVelLog_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now);
         if (m_nInstallFailures != 0 ||
             m_nVersionFailures != 0 )
         {
            SaveLog(sLogFile);
         }

         if(m_nInstallFailures != 0)
         {
            MessageBox.Show(m_locStrings.Get("DAU_MSGBOX_MSG_INSTALL_FAILURE") + ": " + sLogFile, m_locStrings.Get("DAU_MSGBOX_TITLE_INSTALL_FAILURE"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
         }

         if(m_nVersionFailures != 0)
         {
            MessageBox.Show(m_locStrings.Get("DAU_MSGBOX_MSG_VERSION_WARNING"), m_locStrings.Get("DAU_MSGBOX_TITLE_VERSION_WARNING"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
         }

         // The game executable is started by name with its command-line argument; if starting it
         // throws, an error box is shown and closing continues.
         if (m_bRestartGame == true)
         {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = AppSettings.DRAGON_AGE_EXE_NAME;
            psi.Arguments = AppSettings.DRAGON_AGE_REBOOT_FLAGS;

            try
            {
               Process.Start(psi);
            }
            catch (Exception)
            {
               MessageBox.Show(m_locStrings.Get("DAU_MSGBOX_MSG_DASTARTUP_ERROR"), m_locStrings.Get("DAU_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
         }
      }

      /// <summary>
      /// Stops after the first match because removing from Items while the foreach is still
      /// enumerating it would fail on the next step.
      /// </summary>
      private void RemoveInstallerEntry(InstallerEntry entry)
      {
         foreach (ListViewItem item in ContentList.Items)
         {
            InstallerEntry entryToCheck = (InstallerEntry)item.Tag;
            if (entryToCheck != null && entryToCheck == entry)
            {
               ContentList.Items.Remove(item);
               break;
            }
         }
      }

      /// <summary>
      /// Makes a request from DAU for filenames
      /// </summary>
      private void RequestFilenames()
      {
         // Sends one request per row that has a request id; each reply arrives later as a
         // ZipFilenameResponse packet.
         foreach (ListViewItem item in ContentList.Items)
         {
            // update status to ready to be installed and update filename
            InstallerEntry entry = (InstallerEntry)item.Tag;
            if (entry != null && entry.RequestId != -1)
            {
               if (_highLevelClient != null)
               {
                  // send and request
                  LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Requesting zip filename for: " + entry.RequestId);
                  _highLevelClient.SendMsgRequestZipFilename(entry.RequestId);
               }
               else
               {
                  LogMessageGenerator.Generate(this, EventLogEntryType.Error, "DAU not available when attempting zip filename request for: " + entry.RequestId + "!");
               }
            }
         }
      }

      /// <summary>
      /// Sets the file name on every row with this request id, not just the first, and shows only
      /// the name part in the content column.
      /// </summary>
      private void UpdateFilename(int nRequestId, string zipFilename)
      {
         foreach (ListViewItem item in ContentList.Items)
         {
            InstallerEntry entry = (InstallerEntry)item.Tag;
            if (entry != null && entry.RequestId == nRequestId)
            {
               entry.Filename = zipFilename;

               FileInfo fileinfo = new FileInfo(entry.Filename);
               LogMessageGenerator.Generate(this, EventLogEntryType.Information, "Updated filename for " + nRequestId + " to " + fileinfo.Name);
               item.SubItems[(int)eColumns.CONTENTLIST_COL_ZIPNAME].Text = fileinfo.Name;
            }
         }
      }

      /// <summary>
      /// Records the raw state on every matching row; TrySetReady reads it later.
      /// </summary>
      private void UpdateManifestState(int nRequestId, int state)
      {
         foreach (ListViewItem item in ContentList.Items)
         {
            InstallerEntry entry = (InstallerEntry)item.Tag;
            if (entry != null && entry.RequestId == nRequestId)
            {
               entry.ManifestState = state;
            }
         }
      }

      /// <summary>
      /// Accumulates bytes tested across events into the multi-source and shows this archive's
      /// percentage on the current bar, e.g. 250 of 1000 bytes gives 25.
      /// </summary>
      private void ManifestProgressEventHandler(Object sender, ManifestProgressEventArgs e)
      {
         if (InvokeRequired == true)
         {
            // Switch to UI thread
            // Note: This is how you would pass an event along if you didn't want to
            // handle the callback directly.  You have to create a delegate for the event anyway.
            ContentInstaller.ManifestProgressEventHandler del = new ContentInstaller.ManifestProgressEventHandler(ManifestProgressEventHandler);
            // Invoke blocks the worker until the UI thread has handled the event, so successive
            // progress updates are applied in order.
            Invoke(del, new object[] { sender, e }); 
         }
         else
         {
            _progressBarDataMultiSource.CurrentArchiveSize = e.ArchiveSize;
            _progressBarDataMultiSource.CurrentArchiveBytesTested = _progressBarDataMultiSource.CurrentArchiveBytesTested + e.BytesTested;

            currentProgressBar.Value = (int)(_progressBarDataMultiSource.CurrentArchiveBytesTested * 100 / e.ArchiveSize);
            totalProgressBar.Value = _progressBarDataMultiSource.GetValue();
         }
      }

      /// <summary>
      /// Here the current bar tracks the file being extracted rather than the archive, e.g. 30 of
      /// 120 gives 25; archive bytes go only into the total.
      /// </summary>
      private void ExtractProgressEventHandler(Object sender, ExtractProgressEventArgs e)
      {
         if (InvokeRequired == true)
         {
            // Switch to UI thread
            // Note: This is how you would pass an event along if you didn't want to
            // handle the callback directly.  You have to create a delegate for the event anyway.
            ContentInstaller.ExtractProgressEventHandler del = new ContentInstaller.ExtractProgressEventHandler(ExtractProgressEventHandler);
            Invoke(del, new object[] { sender, e });
         }
         else
         {
            _progressBarDataMultiSource.CurrentArchiveSize = e.ArchiveSize;
            _progressBarDataMultiSource.CurrentArchiveBytesRead = _progressBarDataMultiSource.CurrentArchiveBytesRead + e.BytesRead;

            currentProgressBar.Value = (int)(e.CurrentFileSize * 100 / e.TotalFileSize);
            totalProgressBar.Value = _progressBarDataMultiSource.GetValue();
         }
      }

      /// <summary>
      /// Only the total bar moves during installation; processed file counts accumulate per event
      /// into the multi-source.
      /// </summary>
      private void InstallProgressEventHandler(Object sender, InstallProgressEventArgs e)
      {
         if (InvokeRequired == true)
         {
            // Switch to UI thread
            // Note: This is how you would pass an event along if you didn't want to
            // handle the callback directly.  You have to create a delegate for the event anyway.
            ContentInstaller.InstallProgressEventHandler del = new ContentInstaller.InstallProgressEventHandler(InstallProgressEventHandler);
            Invoke(del, new object[] { sender, e });
         }
         else
         {
            _progressBarDataMultiSource.CurrentArchiveTotalFiles = e.TotalFiles;
            _progressBarDataMultiSource.CurrentArchiveFilesInstalled = _progressBarDataMultiSource.CurrentArchiveFilesInstalled + e.ProcessedFiles;

            totalProgressBar.Value = _progressBarDataMultiSource.GetValue();
         }
      }

      /// <summary>
      /// Formats a log event as source, type and message. A source containing MainForm is shown as
      /// MivoVel; otherwise everything up to and including the first dot is dropped, e.g.
      /// MivoVel.Engine.Content becomes Engine.Content, and a source without a dot is kept whole.
      /// </summary>
      private void LogMessageEventHandler(LogMessageEventArgs e)
      {
         if (InvokeRequired == true)
         {
            // Switch to UI thread
            // Note: This is how you would pass an event along if you didn't want to
            // handle the callback directly.  You have to create a delegate for the event anyway.
            LogMessageEventHandler del = new LogMessageEventHandler(LogMessageEventHandler);
            Invoke(del, new object[] { e });
         }
         else
         {
            // Parse the source down to just a filename
            string sSource = string.Empty;
            if (e.Source != null)
            {
               // Lots of ugly work here get there but at least the app can concern itself with a few strings
               sSource  = e.Source.ToString();
               if (sSource.Contains("MainForm") == true)
               {
                  sSource = "MivoVel";
               }
               else
               {
                  int index = sSource.IndexOf(".");
                  if (index != -1)
                  {
                    sSource = sSource.Substring(sSource.IndexOf(".") + 1, sSource.Length - index - 1);
                  }
               }
            }

            // Add the entry to the control
            AddLogEntry(sSource + ", " + e.Type.ToString() + " - " +  e.Message);
         }
      }

      /// <summary>
      /// Any thread may call this; each line gets a short local date and time prefix and a CRLF
      /// ending.
      /// </summary>
      public void AddLogEntry(string sEntry)
      {
         if (InvokeRequired == true)
         {
            // Switch to main thread if needed
            LogEntryDelegate del = new LogEntryDelegate(this.AddLogEntry);
            Invoke(del, new object[] { sEntry });
            return;
         }

         DateTime time = DateTime.Now;
         string sEntryToAdd = time.ToShortDateString() + " " + time.ToShortTimeString() + " - " + sEntry + "\r\n";

         // Null if page hasn't been created yet hence we will buffer for logging later
         if (LogText != null)
         {
            // Add the entry
            LogText.AppendText(sEntryToAdd);

            // Fill in any cached entries
            if (m_logBuffer.Count > 0)
            {
               // Lines buffered while LogText was null are appended after the current line, then
               // the buffer is emptied so SaveLog does not write them twice.
               for (int i = 0; i < m_logBuffer.Count; i++)
               {
                  LogText.AppendText(m_logBuffer[i]);
               }
               m_logBuffer.Clear();
            }
         }
         else
         {
            // Kept until a later call finds LogText created.
            m_logBuffer.Add(sEntryToAdd);
         }
      }

      /// <summary>
      /// Returns null when the file does not exist; otherwise a row with the entry's id, the file's
      /// name and its status, with the entry in Tag.
      /// </summary>
      private ListViewItem CreateInstallerEntry(string sFilename)
      {
         ListViewItem item = null;

         // Make sure the file exists
         if (File.Exists(sFilename) == true)
         {
            // make an installer entry
            InstallerEntry entry = new InstallerEntry(sFilename, InstallerEntry.eStatus.READY_TO_INSTALL, m_locStrings);

            FileInfo fileinfo = new FileInfo(entry.Filename);

            // create info
            item = new ListViewItem(entry.Id.ToString());
            item.SubItems.Add(fileinfo.Name);
            item.SubItems.Add(entry.StatusString);
            item.Tag = entry;
         }
         
         return item;
      }

      /// <summary>
      /// Creates a GUI element that represents a request that will be made on launch
      /// </summary>
      /// <param name="nRequestId"> the request id</param>
      /// <returns>A new, well formed, front end GUI element</returns>
      private ListViewItem CreateInstallerEntry(int nRequestId)
      {
         // Rows from request ids start as PREPARING with a placeholder name and become
         // READY_TO_INSTALL only through TrySetReady, once the service has answered.
         InstallerEntry entry = new InstallerEntry(nRequestId, InstallerEntry.eStatus.PREPARING, m_locStrings);

         ListViewItem item = new ListViewItem(entry.Id.ToString());
         item.SubItems.Add(m_locStrings.Get("DAU_CONTENTNAME_PLACEHOLDER_UPDATING"));
         item.SubItems.Add(entry.StatusString);
         item.Tag = entry;

         return item;
      }

      private void ClearContentList()
      {
         ContentList.Items.Clear();
      }

      /// <summary>
      /// Handler for drag and drop
      /// </summary>
      /// <param name="sender">the control sending the event</param>
      /// <param name="e">the drag event parameters.  Contains the data.</param>
      private void MainForm_DragEnter(object sender, DragEventArgs e)
      {
         // Tell the OS that we will take copies of the data we acceptdD
         if (e.Data.GetDataPresent(DataFormats.FileDrop))
         {
            // Copy is the only effect offered, and only for file drops; anything else shows the
            // no-drop cursor.
            e.Effect = DragDropEffects.Copy;
         }
         else
         {
            e.Effect = System.Windows.Forms.DragDropEffects.None;
         }
      }

      /// <summary>
      /// Detects the game through a named mutex: not found means not running, while access denied
      /// or any other error counts as running, so installs stay blocked.
      /// </summary>
      private bool ISDARunning()
      {
         // this works right now but isn't great if launched from steam or if synergy/game are disparate.
         bool bIsGameRunning = true;
         Mutex mutexDA;
         try
         {
            // The handle is closed at once; only whether it could be opened matters.
            mutexDA = Mutex.OpenExisting(AppSettings.DRAGON_AGE_MUTEX_NAME);
            mutexDA.Close();
         }
         catch (WaitHandleCannotBeOpenedException)
         {
            bIsGameRunning = false;
         }
         catch (UnauthorizedAccessException)
         {
         }
         catch (Exception)
         {
         }

         return bIsGameRunning;
      }

      /// <summary>
      /// Handler for drag and drop
      /// </summary>
      /// <param name="sender">the control sending the event</param>
      /// <param name="e">the drag event parameters.  Contains the data.</param>
      private void MainForm_DragDrop(object sender, DragEventArgs e)
      {
         // Check the type of entries being dropped
         object entryData = e.Data.GetData(DataFormats.FileDrop);
        
         // Currently we only accept files
         if (entryData is string[])
         {
            // Loop through the files to determine which zips we need to operate on
            string[] sFilenames = (string[])entryData;
            // Only .dazip files, in any letter case, that are not already listed are added; other
            // dropped files are ignored without a message.
            foreach (string sFilename in sFilenames)
            {
               if (sFilename.ToLower().EndsWith(".dazip") == true && InstallerEntryExists(sFilename) == false)
               {
                  // Setup the entry in the UI
                  ListViewItem item = CreateInstallerEntry(sFilename);

                  // Add the item to the front end GUI
                  ContentList.Items.Add(item);
               }
            }
         }
      }

      /// <summary>
      /// Handler for OnClick in the Select Zips button.
      /// </summary>
      /// <param name="sender"> Publisher for the event</param>
      /// <param name="e"> Click event args</param>
      private void OnClick_SelectZips(object sender, EventArgs e)
      {
         // create a file dialog so we can allow the user to select multiple zip files
         OpenFileDialog dialogOpenFile = new OpenFileDialog();
         dialogOpenFile.Multiselect = true;
         dialogOpenFile.Filter = "DAZip (*.dazip) |*.dazip";

         if (dialogOpenFile.ShowDialog() == DialogResult.OK)
         {
            // Files already listed under the exact same path string are skipped.
            foreach (string sFilename in dialogOpenFile.FileNames)
            {
               // check if we have one in the list already
               // if not then add it as a new item
               if (InstallerEntryExists(sFilename) == false)
               {
                  // Setup the entry in the UI
                  ListViewItem item = CreateInstallerEntry(sFilename);

                  // Add the item to the front end GUI
                  ContentList.Items.Add(item);
               }
            }
            // Refreshes the Install button, since new rows can change what the selection allows.
            UpdateGUIEnabledStates();
         }
      }

      /// <summary>
      /// Handler for OnClick of the Install Selected button
      /// </summary>
      /// <param name="sender">Publisher of the event</param>
      /// <param name="e">event args</param>
      private void OnClick_InstallSelected(object sender, EventArgs e)
      {
         // don't allow the user to update/install if da is running as we don't have a suitable exit method for 
         // the dll files that DA, or any other DA installer/service like the gamespy service, locks on
         if (ISDARunning() == false)
         {
            // Queue the selected installs
            // Pull any ready requests to be installed
            TryQueueInstalls(true);

            // This will source it into our queue and update the state to WAITING
            // We must set prior to launch because installer thread may complete before UI and thereby race
            // Should revisit this to streamline or get automatic flagging from within install
            m_bStartNextInstallWhenComplete = true;

            // Get the dropped off installs going
            LaunchQueuedInstall();
         }
         else
         {
            // While the game is running nothing is queued at all.
            MessageBox.Show(m_locStrings.Get("DAU_MSGBOX_MSG_CANNOT_INSTALL"), m_locStrings.Get("DAU_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
         }
      }

      /// <summary>
      /// Matches on the exact file name string, letter case included.
      /// </summary>
      private bool InstallerEntryExists(string sFilename)
      {
         bool bFound = false;
         foreach (ListViewItem item in ContentList.Items)
         {
            InstallerEntry entry = (InstallerEntry)item.Tag;
            if (entry.Filename == sFilename)
            {
               bFound = true;
               break;
            }
         }

         return bFound;
      }

      /// <summary>
      /// Updates the GUI enabled states based on current state
      /// Basically runs through all buttons updating their state from the current state
      /// This is one of the last methods: good as a final pass when doing state changes but should be revisited
      /// to use events instead.
      /// </summary>
      private void UpdateGUIEnabledStates()
      {
         // Auto mode locks every button for the whole run, since installs proceed without user
         // input.
         if (m_bAutoMode == false)
         {
            UpdateInstallButtonState();
         }
         else
         {
            SelectZipsButton.Enabled = false;
            InstallButton.Enabled = false;
            ClearLogButton.Enabled = false;
            SaveLogButton.Enabled = false;
         }
      }

      /// <summary>
      /// Updates the state of the install button based on the rules of whether it should be enabled or not
      /// </summary>
      private void UpdateInstallButtonState()
      {
         // Handling if the install button is valid
         // Rule:  If there is an install, selected item is already installed or no item is selected then don't allow an installation to start.

         // some entry is being installed
         bool bRequestInstalled = false;

         // loop through all the selected entries
         foreach (ListViewItem item in ContentList.SelectedItems)
         {
            InstallerEntry entry = (InstallerEntry)item.Tag;
            if (entry != null)
            {
               if (entry.Status == InstallerEntry.eStatus.INSTALLED)
               {
                  bRequestInstalled = true;
               }
            }
         }

         // Disabled while an install runs, when nothing is selected, or when any selected row is
         // already INSTALLED; e.g. selecting one ready row and one installed row disables it.
         if (m_bInstallActive == true || bRequestInstalled == true || ContentList.SelectedItems.Count == 0)
         {
            InstallButton.Enabled = false;
         }
         else
         {
            InstallButton.Enabled = true;
         }
      }

      /// <summary>
      /// Parse any arguments for a zip request -rqst <#>
      /// </summary>
      private int ParseArgsRequest(string[] aArgs, int nOffset)
      {
         // Consumes values until the next argument starting with a dash or the end; non-numeric
         // values are skipped but still counted, e.g. -rqst 12 x 7 -auto adds rows 12 and 7 and
         // returns 3.
         bool bDone = false;
         int nArgsHandled = 0;

         // Set even when no ids follow, which makes the constructor connect to the service.
         m_bRequiresDAU = true;

         while (bDone == false)
         {
            if (nOffset < aArgs.Length)
            {
               if (aArgs[nOffset].StartsWith("-") == true)
               {
                  bDone = true;
               }
               else
               {
                  int nRequestId;
                  if (int.TryParse(aArgs[nOffset], out nRequestId) == true)
                  {
                     ListViewItem item = CreateInstallerEntry(nRequestId);
                     ContentList.Items.Add(item);
                  }

                  nArgsHandled++;
                  nOffset++;
               }
            }
            else
            {
               bDone = true;
            }
         }
         return nArgsHandled;
      }

      /// <summary>
      /// Parse any arguments for a zip file -file <#>
      /// </summary>
      private int ParseArgsFile(string[] aArgs, int nOffset)
      {
         // Same consumption rule as ParseArgsRequest; a value ending in dazip becomes a row only
         // if the file exists, and other values are skipped but counted.
         bool bDone = false;
         int nArgsHandled = 0;
         while (bDone == false)
         {
            if (nOffset < aArgs.Length)
            {
               if (aArgs[nOffset].StartsWith("-") == true)
               {
                  bDone = true;
               }
               else
               {
                  // Make sure it's a dazip
                  if (aArgs[nOffset].ToLower().EndsWith("dazip") == true)
                  {
                     // Setup the entry in the UI
                     ListViewItem item = CreateInstallerEntry(aArgs[nOffset]);
                     if (item != null)
                     {
                        // Add the item to the front end GUI
                        ContentList.Items.Add(item);
                     }
                  }

                  nArgsHandled++;
                  nOffset++;
               }
            }
            else
            {
               bDone = true;
            }
         }
         return nArgsHandled;
      }

      /// <summary>
      /// Parse any arguments for automatic install on open - auto
      /// </summary>
      private int ParseArgsAuto(string[] aArgs, int nStartOffset)
      {
         // Only sets the flag; returning 0 means the next argument is read as a new switch or
         // file.
         m_bAutoMode = true;

         return 0;
      }

      private int ParseArgsRestartGame(string[] aArgs, int nStartOffset)
      {
         m_bRestartGame = true;

         return 0;
      }

      /// <summary>
      /// Strips one leading dash and lowercases, e.g. -AUTO gives auto; an argument without a dash,
      /// or an unknown name, yields COMMAND_UNKNOWN because TryGetValue leaves the default value on
      /// a miss.
      /// </summary>
      private eCommandLineCommands ParseCommand(string sArg)
      {
         eCommandLineCommands command = eCommandLineCommands.COMMAND_UNKNOWN;
         if (sArg.StartsWith("-") == true)
         {
            string sCommand = sArg.Substring(1, sArg.Length-1).ToLower();

            m_commandMap.TryGetValue(sCommand, out command);
         }
         return command;
      }

      /// <summary>
      /// Walks the arguments left to right. For exe -file a.dazip b.dazip -auto, index 1 parses
      /// -file, which consumes 2, so the index moves by 3 to -auto, which consumes 0, and the loop
      /// ends at 5. Arguments that are not switches are added as rows if they name an existing
      /// dazip, and anything else shows an ignored-argument box.
      /// </summary>
      private void ReadCommandLineArgs()
      {
         try
         {
            string[] aArgs = Environment.GetCommandLineArgs();
            string line = string.Empty;

            for (int i = 0; i < aArgs.Length; i++)
            {
               line = line + aArgs[i] + " ";
            }

            // Logs the full command line, executable path included, before parsing.
            LogMessageGenerator.Generate(this, EventLogEntryType.Information, line);

            if (aArgs.Length > 1)
            {
               // Start at 1 as 0 is the exe path
               int nIndex = 1;
               while (nIndex < aArgs.Length)
               {
                  // by default the item handled has as many args as the item string
                  int nArgsHandled = 1;

                  eCommandLineCommands command = ParseCommand(aArgs[nIndex]);
                  if (command != eCommandLineCommands.COMMAND_UNKNOWN)
                  {
                     CommandArgParser DelegateArgParser = null;
                     bool bDelegateFound = m_commandArgParserMap.TryGetValue(command, out DelegateArgParser);
                     if (bDelegateFound == true && DelegateArgParser != null)
                     {
                        // Parse the rest of the command
                        nArgsHandled += DelegateArgParser(aArgs, nIndex + 1);
                     }
                  }
                  else
                  {
                     // try to process as file
                     if (aArgs[nIndex].ToLower().EndsWith("dazip") == true)
                     {
                        // verify the file exists on disk
                        FileInfo fileinfo = new FileInfo(aArgs[nIndex]);
                        // A dazip path that does not exist is dropped without a message, unlike an
                        // unrecognised argument.
                        if (fileinfo.Exists == true)
                        {
                           // Setup the entry in the UI
                           ListViewItem item = CreateInstallerEntry(aArgs[nIndex]);
                           if (item != null)
                           {
                              // Add the item to the front end GUI
                              ContentList.Items.Add(item);
                           }
                        }
                     }
                     else
                     {
                        // invalid
                        MessageBox.Show(m_locStrings.Get("DAU_MSGBOX_MSG_INVALID_COMMAND_LINE_ARG_IGNORED") + " " + aArgs[nIndex], m_locStrings.Get("DAU_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                     }
                  }

                  // Continue from the end of the arg evaluating string
                  nIndex = nIndex + nArgsHandled;
               }
            }
         }
         catch (Exception e)
         {
            // Popup so that a mistyped command line doesn't go unnoticed
            MessageBox.Show( m_locStrings.Get("DAU_MSGBOX_MSG_COMMAND_LINE_ARG_ERROR") + " " + e.ToString(), m_locStrings.Get("DAU_ERROR"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
         }
      }

      /// <summary>
      /// Reruns the enable rules on every selection change so the Install button follows the
      /// selected rows.
      /// </summary>
      private void OnSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
      {
         UpdateGUIEnabledStates();
      }

      /// <summary>
      /// Handler for OnClick of the clear log button
      /// </summary>
      /// <param name="sender">Publisher of the event</param>
      /// <param name="e">event args</param>
      private void OnClick_ClearLog(object sender, EventArgs e)
      {
         // Clears only the visible text; lines still held in m_logBuffer are kept.
         if (MessageBox.Show(m_locStrings.Get("DAU_MSGBOX_MSG_LOG_CLEAR_CONFIRM"), m_locStrings.Get("DAU_BUTTON_CLEAR_LOG"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
         {
            LogText.Clear();
         }
      }

      /// <summary>
      /// Handler for OnClick of the save log button
      /// </summary>
      /// <param name="sender">Publisher of the event</param>
      /// <param name="e">event args</param>
      private void OnClick_SaveLog(object sender, EventArgs e)
      {
         // Create a file dialog so we can allow the user to save out the log
         SaveFileDialog dialogSaveFile = new SaveFileDialog();
         dialogSaveFile.Filter = "Text (*.txt) |*.txt";
         dialogSaveFile.AddExtension = true;

         // SaveLog creates the chosen file, replacing it if it already exists.
         if (dialogSaveFile.ShowDialog() == DialogResult.OK)
         {
            SaveLog(dialogSaveFile.FileName);
         }
      }

      /// <summary>
      /// Save a log out to the specified file
      /// </summary>
      /// <param name="sFilename">The name of the file to write the log to</param>
      /// <returns>true if the log was saved to the file</returns>
      private bool SaveLog(string sFilename)
      {
         // Returns false, after logging, if creating or writing the file throws; the visible log
         // text is written first, followed by any lines still buffered.
         bool bResult = true;

         Stream stream = null;
         StreamWriter streamwriter = null;
         try
         {
            // Create the log
            // NOTE: We do lazy creation here because we aren't documenting as we're going
            //       if that changes we should basically just change the file path and leave the rest alone
            stream = File.Create(sFilename);

            // Setup a transaction object
            streamwriter = new StreamWriter(stream);

            if (LogText != null)
            {
               // Write
               streamwriter.Write(LogText.Text);
            }

            // Write any messages that came in before the log could actually be created
            if (m_logBuffer.Count > 0)
            {
               for (int i = 0; i < m_logBuffer.Count; i++)
               {
                  streamwriter.Write(m_logBuffer[i]);
               }
            }
         }
         catch (Exception e)
         {
            LogMessageGenerator.Generate(this, EventLogEntryType.Error, "Couldn't save log " + sFilename + ", " + e.ToString());

            bResult = false;
         }
         finally
         {
            // Clean up
            if (streamwriter != null)
            {
               // Closing the writer flushes it and also closes the stream; the second Close covers
               // a failure before the writer existed.
               streamwriter.Close();
            }

            if (stream != null)
            {
               stream.Close();
            }
         }

         return bResult;
      }


      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      /// <param name="disposing">true if managed resources should be disposed</param>
      protected override void Dispose(bool disposing)
      {
         // Releases the components created by InitializeComponent before the base form disposes
         // itself.
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      #region Designer generated code

      /// <summary>
      /// Controls that InitializeComponent assigns; constructor code after that call may use them.
      /// </summary>
      private System.ComponentModel.IContainer components = null;
      private System.Windows.Forms.ProgressBar currentProgressBar;
      private System.Windows.Forms.ProgressBar totalProgressBar;
      private System.Windows.Forms.Button SelectZipsButton;
      /// <summary>
      /// Each item's Tag holds its InstallerEntry; every lookup in this form scans this list rather
      /// than a separate index.
      /// </summary>
      private System.Windows.Forms.ListView ContentList;
      private System.Windows.Forms.ColumnHeader ElementId;
      private System.Windows.Forms.ColumnHeader ContentName;
      private System.Windows.Forms.ColumnHeader ContentStatus;
      private System.Windows.Forms.Button InstallButton;
      private System.Windows.Forms.PictureBox LogoPicture;
      private System.Windows.Forms.TabControl tabControl1;
      private System.Windows.Forms.TabPage tabPage1;
      private System.Windows.Forms.TabPage tabPage2;
      /// <summary>
      /// Target of AddLogEntry and source for SaveLog; InitializeComponent creates it.
      /// </summary>
      private System.Windows.Forms.TextBox LogText;
      private System.Windows.Forms.Button ClearLogButton;
      private System.Windows.Forms.Button SaveLogButton;

      /// <summary>
      /// Required method for Designer support - do not modify
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent()
      {
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
         this.currentProgressBar = new System.Windows.Forms.ProgressBar();
         this.totalProgressBar = new System.Windows.Forms.ProgressBar();
         this.SelectZipsButton = new System.Windows.Forms.Button();
         this.ContentList = new System.Windows.Forms.ListView();
         this.ElementId = new System.Windows.Forms.ColumnHeader();
         this.ContentName = new System.Windows.Forms.ColumnHeader();
         this.ContentStatus = new System.Windows.Forms.ColumnHeader();
         this.InstallButton = new System.Windows.Forms.Button();
         this.LogoPicture = new System.Windows.Forms.PictureBox();
         this.tabControl1 = new System.Windows.Forms.TabControl();
         this.tabPage1 = new System.Windows.Forms.TabPage();
         this.tabPage2 = new System.Windows.Forms.TabPage();
         this.SaveLogButton = new System.Windows.Forms.Button();
         this.ClearLogButton = new System.Windows.Forms.Button();
         this.LogText = new System.Windows.Forms.TextBox();
         ((System.ComponentModel.ISupportInitialize)(this.LogoPicture)).BeginInit();
         this.tabControl1.SuspendLayout();
         this.tabPage1.SuspendLayout();
         this.tabPage2.SuspendLayout();
         this.SuspendLayout();
         // 
         // currentProgressBar
         // 
         this.currentProgressBar.Location = new System.Drawing.Point(2, 140);
         this.currentProgressBar.Name = "currentProgressBar";
         this.currentProgressBar.Size = new System.Drawing.Size(642, 20);
         this.currentProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
         this.currentProgressBar.TabIndex = 0;
         // 
         // totalProgressBar
         // 
         this.totalProgressBar.Location = new System.Drawing.Point(1, 166);
         this.totalProgressBar.Name = "totalProgressBar";
         this.totalProgressBar.Size = new System.Drawing.Size(642, 20);
         this.totalProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
         this.totalProgressBar.TabIndex = 1;
         // 
         // SelectZipsButton
         // 
         this.SelectZipsButton.Location = new System.Drawing.Point(129, 205);
         this.SelectZipsButton.Name = "SelectZipsButton";
         this.SelectZipsButton.Size = new System.Drawing.Size(171, 23);
         this.SelectZipsButton.TabIndex = 3;
         this.SelectZipsButton.Text = "Select DAZIPs";
         this.SelectZipsButton.UseVisualStyleBackColor = true;
         this.SelectZipsButton.Click += new System.EventHandler(this.OnClick_SelectZips);
         // 
         // ContentList
         // 
         this.ContentList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.ElementId,
            this.ContentName,
            this.ContentStatus});
         this.ContentList.FullRowSelect = true;
         this.ContentList.GridLines = true;
         this.ContentList.Location = new System.Drawing.Point(0, 6);
         this.ContentList.Name = "ContentList";
         this.ContentList.Size = new System.Drawing.Size(631, 193);
         this.ContentList.TabIndex = 7;
         this.ContentList.UseCompatibleStateImageBehavior = false;
         this.ContentList.View = System.Windows.Forms.View.Details;
         this.ContentList.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.OnSelectionChanged);
         // 
         // ElementId
         // 
         this.ElementId.Text = "Id";
         // 
         // ContentName
         // 
         this.ContentName.Text = "Content Name";
         this.ContentName.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
         this.ContentName.Width = 437;
         // 
         // ContentStatus
         // 
         this.ContentStatus.Text = "Status";
         this.ContentStatus.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
         this.ContentStatus.Width = 110;
         // 
         // InstallButton
         // 
         this.InstallButton.Location = new System.Drawing.Point(303, 205);
         this.InstallButton.Name = "InstallButton";
         this.InstallButton.Size = new System.Drawing.Size(171, 23);
         this.InstallButton.TabIndex = 8;
         this.InstallButton.Text = "Install Selected";
         this.InstallButton.UseVisualStyleBackColor = true;
         this.InstallButton.Click += new System.EventHandler(this.OnClick_InstallSelected);
         // 
         // LogoPicture
         // 
         this.LogoPicture.Image = ((System.Drawing.Image)(resources.GetObject("LogoPicture.Image")));
         this.LogoPicture.InitialImage = null;
         this.LogoPicture.Location = new System.Drawing.Point(3, 2);
         this.LogoPicture.Name = "LogoPicture";
         this.LogoPicture.Size = new System.Drawing.Size(641, 132);
         this.LogoPicture.TabIndex = 9;
         this.LogoPicture.TabStop = false;
         // 
         // tabControl1
         // 
         this.tabControl1.Controls.Add(this.tabPage1);
         this.tabControl1.Controls.Add(this.tabPage2);
         this.tabControl1.Location = new System.Drawing.Point(2, 192);
         this.tabControl1.Name = "tabControl1";
         this.tabControl1.SelectedIndex = 0;
         this.tabControl1.Size = new System.Drawing.Size(642, 260);
         this.tabControl1.TabIndex = 10;
         // 
         // tabPage1
         // 
         this.tabPage1.Controls.Add(this.ContentList);
         this.tabPage1.Controls.Add(this.InstallButton);
         this.tabPage1.Controls.Add(this.SelectZipsButton);
         this.tabPage1.Location = new System.Drawing.Point(4, 22);
         this.tabPage1.Name = "tabPage1";
         this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
         this.tabPage1.Size = new System.Drawing.Size(634, 234);
         this.tabPage1.TabIndex = 0;
         this.tabPage1.Text = "Install";
         this.tabPage1.UseVisualStyleBackColor = true;
         // 
         // tabPage2
         // 
         this.tabPage2.Controls.Add(this.SaveLogButton);
         this.tabPage2.Controls.Add(this.ClearLogButton);
         this.tabPage2.Controls.Add(this.LogText);
         this.tabPage2.Location = new System.Drawing.Point(4, 22);
         this.tabPage2.Name = "tabPage2";
         this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
         this.tabPage2.Size = new System.Drawing.Size(634, 234);
         this.tabPage2.TabIndex = 1;
         this.tabPage2.Text = "Log";
         this.tabPage2.UseVisualStyleBackColor = true;
         // 
         // SaveLogButton
         // 
         this.SaveLogButton.Location = new System.Drawing.Point(303, 205);
         this.SaveLogButton.Name = "SaveLogButton";
         this.SaveLogButton.Size = new System.Drawing.Size(171, 23);
         this.SaveLogButton.TabIndex = 5;
         this.SaveLogButton.Text = "Save Log";
         this.SaveLogButton.UseVisualStyleBackColor = true;
         this.SaveLogButton.Click += new System.EventHandler(this.OnClick_SaveLog);
         // 
         // ClearLogButton
         // 
         this.ClearLogButton.Location = new System.Drawing.Point(129, 205);
         this.ClearLogButton.Name = "ClearLogButton";
         this.ClearLogButton.Size = new System.Drawing.Size(171, 23);
         this.ClearLogButton.TabIndex = 4;
         this.ClearLogButton.Text = "Clear Log";
         this.ClearLogButton.UseVisualStyleBackColor = true;
         this.ClearLogButton.Click += new System.EventHandler(this.OnClick_ClearLog);
         // 
         // LogText
         // 
         this.LogText.BackColor = System.Drawing.SystemColors.ControlDarkDark;
         this.LogText.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
         this.LogText.ForeColor = System.Drawing.SystemColors.ControlLight;
         this.LogText.Location = new System.Drawing.Point(7, 7);
         this.LogText.Multiline = true;
         this.LogText.Name = "LogText";
         this.LogText.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
         this.LogText.Size = new System.Drawing.Size(624, 194);
         this.LogText.TabIndex = 0;
         // 
         // MainForm
         // 
         this.AllowDrop = true;
         this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.ClientSize = new System.Drawing.Size(646, 453);
         this.Controls.Add(this.tabControl1);
         this.Controls.Add(this.LogoPicture);
         this.Controls.Add(this.totalProgressBar);
         this.Controls.Add(this.currentProgressBar);
         this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
         this.MaximizeBox = false;
         this.MaximumSize = new System.Drawing.Size(654, 480);
         this.MinimumSize = new System.Drawing.Size(654, 480);
         this.Name = "MainForm";
         this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
         this.Text = "Dragon Age: Origins - Content Updater";
         this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MainForm_DragDrop);
         this.DragEnter += new System.Windows.Forms.DragEventHandler(this.MainForm_DragEnter);
         ((System.ComponentModel.ISupportInitialize)(this.LogoPicture)).EndInit();
         this.tabControl1.ResumeLayout(false);
         this.tabPage1.ResumeLayout(false);
         this.tabPage2.ResumeLayout(false);
         this.tabPage2.PerformLayout();
         this.ResumeLayout(false);

      }

      #endregion
   }
}
