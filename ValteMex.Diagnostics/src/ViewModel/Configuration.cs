/*
 * Backs the diagnostics setup screen. It wraps the groups of a DiagnosticsCollector in
 * TaskGroupViewModel objects, builds category views over the same tasks, and keeps selected, total
 * and unavailable task counts for the Summary text. User choices go straight into the collector
 * (file name, comments, attachments, maximum log age), into app settings, or into DataSelection.
 * The constructor runs LoadGroups before anything reads Groups or Categories.
 * CollectDiagnosticsCommand ends in RunDiagnostics, which saves the selection and settings before
 * it calls CollectDiagnostics on the collector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ValteMex.Diagnostics.Extensions;
using Microsoft.Win32;
using ValteMex.Logging;

namespace ValteMex.Diagnostics.ViewModel
{
	internal class Configuration : ViewModelBase
	{
		private const int DefaultSkipLogFileDays = 5;

		private static readonly Log Log = new Log();

		private readonly DiagnosticsCollector _godViewModel;

		/// <summary>
		/// Day choices offered for skipping older logs. GetLogSkipOption falls back to the first
		/// entry of at least DefaultSkipLogFileDays, which is the 5 entry.
		/// </summary>
		private readonly List<ComboBoxDaysItem> _logSkipOptions = new[] { 0, 1, 2, 3, 4, 5, 10, 15, 30 }.Select(CreateComboBoxDaysItem).ToList();
		private int _taskCount;
		private ComboBoxDaysItem _logSkipOption;
		private int _selectedTasksCount;
		private int _unavailableTasksCount;
		private bool _advancedSettings;
		private bool _isAttachmentsSectionExpanded;

		/// <summary>
		/// LoadGroups reads the collector's groups and applies the saved data selection.
		/// GetLogSkipOption needs _logSkipOptions, which the field initializer has already filled.
		/// Assigning LogSkipOption here also pushes its day count into the collector's MaxLogDays.
		/// </summary>
		public Configuration(DiagnosticsCollector godViewModel)
		{
			_godViewModel = godViewModel;
			LoadGroups();
			LogSkipOption = GetLogSkipOption();
			AttachmentsCollection = new System.Collections.ObjectModel.ObservableCollection<String>();
			KeepDataSelection = ReadKeepDataSelectionValue();
            // These two flags drive IssueDateTime: the first assignment to it is discarded, and
            // isInitial stays true until a later assignment is accepted.
            hasDateChanged = false;
            isInitial = true;
		}


		public string SkipOlderLogsCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.DIAGNCODE_VB1_6; }
		}

		public string QuickDataFiltersCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnostics_Quick_Data_Filters_Caption; }
		}

		public string SaveDiagnosticsToCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnostics_Save_Diagnostics_To_Caption; }
		}

		public string CommentsAndAttachmentsExpanderCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnostics_Comments_And_Attachments_Expander_Caption; }
		}

		public string CommentsCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnostics_Comments_Caption; }
		}

		public string CalendarCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnotics_Attachments_Calendar_Caption; }
		}

		public string AttachmentFilesCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnostics_Attachment_Files_Caption; }
		}

		public string AttachFilesButtonCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnostics_Attach_Files_Button_Caption; }
		}

		public string DeleteAttachedFilesButtonCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnostics_Delete_Attached_Files_Button_Caption; }
		}

		public string AdvancedOptionsCheckCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnostics_Advanced_Options_Check_Caption; }
		}

		public string StartDiagnostics
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnostics_Start_Diagnostics; }
		}

		public bool ActiveDiagnosticsIsVisible
		{
			get { return false;}
		}
	
		public string BrowseCaption
		{
			get { return ValteMex.Diagnostics.Strings.Resources.Diagnostics_Browse_Command_Caption; }
		}

		public string KeepDataSelectionCheckboxCaption
		{
			get { return Strings.Resources.Diagnostics_Keep_Data_Selection_Checkbox_Caption; }
		}

		/// <summary>
		/// The three-argument label is used only when some task cannot run on this platform. For
		/// example, 4 selected of 10 with 2 unavailable passes (4, 10, 2); with none unavailable it
		/// passes just (4, 10).
		/// </summary>
		public string Summary
		{
			get
			{
				if (_unavailableTasksCount > 0)
					return String.Format(Strings.Resources.Diagnostics_Data_To_Be_Included_With_Unavailable_Label, _selectedTasksCount, _taskCount, _unavailableTasksCount);

				return String.Format(Strings.Resources.Diagnostics_Data_To_Be_Included_Label, _selectedTasksCount, _taskCount);
			}
		}

		public string AdviseMessage
		{
			get { return Strings.Resources.Diagnostics_Advise_Message; }
		}

		public string FileName
		{
			get
			{
				return _godViewModel.FileName;
			}
			set
			{
				_godViewModel.FileName = value;
				OnPropertyChanged("FileName");
			}
		}

		public bool IsAttachmentsSectionExpanded
		{
			get { return _isAttachmentsSectionExpanded; }
			set
			{
				_isAttachmentsSectionExpanded = value;
				OnPropertyChanged("IsAttachmentsSectionExpanded");
			}
		}

		/// <summary>
		/// Writes straight to the collector without raising a change notification.
		/// </summary>
		public string Comments
		{
			get
			{
				return _godViewModel.Comments;
			}
			set
			{
				_godViewModel.Comments = value;
			}
		}

        bool hasDateChanged;
        bool isInitial;
        DateTime issueDateTime;

        /// <summary>
        /// The first set after construction only flips hasDateChanged and leaves issueDateTime at
        /// default(DateTime), which still passes the past-date check in RunDiagnostics. Each later
        /// set stores the value, clears isInitial so RunDiagnostics appends the time to Comments,
        /// and notifies the view.
        /// </summary>
        public DateTime IssueDateTime
        {
            get
            {
                return issueDateTime;
            }
            set
            {
                if (hasDateChanged)
                {
                    isInitial = false;
                    issueDateTime = value;
                    OnPropertyChanged("IssueDateTime");
                }
                hasDateChanged = true;
            }
        }

		/// <summary>
		/// UI copy of the attached paths. AttachFiles and DeleteSelectedAttachments keep it in step
		/// with Attachments.
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<String> AttachmentsCollection { get; set; }

		/// <summary>
		/// Creates the collector's list on first access, so code here never sees null.
		/// </summary>
		private IList<string> Attachments
		{
			get
			{
				return _godViewModel.Attachments ?? ( _godViewModel.Attachments = new List<string>());
			}
		}

		public bool AdvancedSettings
		{
			get { return _advancedSettings; }
			set
			{
				_advancedSettings = value;
				OnPropertyChanged("AdvancedSettings");
			}
		}

		public IList<ComboBoxDaysItem> LogSkipOptions
		{
			get { return _logSkipOptions; }
		}

		/// <summary>
		/// The setter forwards Days to the collector's MaxLogDays without a change notification. A
		/// null value throws when Days is read.
		/// </summary>
		public ComboBoxDaysItem LogSkipOption
		{
			get { return _logSkipOption; }
			set
			{
				_logSkipOption = value;
				_godViewModel.MaxLogDays = _logSkipOption.Days;
			}
		}

		/// <summary>
		/// Each read builds a new RelayCommand; no command keeps state between reads.
		/// </summary>
		public ICommand SelectFileCommand
		{
			get { return new RelayCommand(anything => GetTargetFileName()); }
		}

		public ICommand SelectAttachmentCommand
		{
			get { return new RelayCommand(AttachFiles); }
		}

		public ICommand DeleteSelectedAttachmentsCommand
		{
			get { return new RelayCommand(DeleteSelectedAttachments); }
		}

		public ICommand CollectDiagnosticsCommand
		{
			get { return new RelayCommand(anything => RunDiagnostics()); }
		}

		public ICommand ToggleTaskItemCommand
		{
			get { return new RelayCommand(ToggleTaskItem); }
		}

		/// <summary>
		/// Each collector group is wrapped into a new list, so groups added to the collector later
		/// are not seen until LoadGroups runs again.
		/// </summary>
		internal void LoadGroups()
		{
			Groups = _godViewModel.Groups.Select(g => new TaskGroupViewModel(g)).ToList();
			foreach (TaskGroupViewModel group in Groups)
			{
				group.PropertyChanged += group_PropertyChanged;
			}

			// _selectedTasksCount is taken here before DataSelection.LoadState may clear tasks.
			// After that it is refreshed only through group_PropertyChanged.
			_taskCount = Groups.SelectMany(g => g.Tasks).Count();
			CountActiveTasks();
			// Counts tasks with EnabledOnThisPlatform false across all groups. This count is not
			// recomputed after loading.
			_unavailableTasksCount = Groups.Select(g => g.Tasks.Count(t => !t.EnabledOnThisPlatform)).Aggregate(0, (a, b) => a + b);
			Categories = GetCategories();
			DataSelection.LoadState(Groups.SelectMany(g => g.Tasks));
		}

		/// <summary>
		/// Accepts a task or a container. Any other object, including null, does nothing.
		/// </summary>
		private void ToggleTaskItem(object target)
		{
			var task = target as TaskViewModel;
			if (task != null)
			{
				task.ShouldExecute = !task.ShouldExecute;
			}

			var container = target as TaskContainerViewModel;
			if (container != null)
			{
				// ShouldExecute is nullable here: null becomes true, true becomes false, and false
				// becomes true.
				container.ShouldExecute = !container.ShouldExecute ?? true;
			}
		}

		public IList<TaskGroupViewModel> Groups { get; private set; }

		public IList<TaskCategoryViewModel> Categories { get; private set; }

		public bool KeepDataSelection { get; set; }

		/// <summary>
		/// Collection runs only when the target file is new or the user agrees to overwrite it, and
		/// the issue time lies in the past. The overwrite prompt comes first, so with a future time
		/// the user may answer it and then see the date error. Declining the prompt with a past
		/// time does nothing.
		/// </summary>
		private void RunDiagnostics()
		{
			var fileExists =  File.Exists(FileName);
			if ((!fileExists || ConfirmFileOverwrite()) && IssueDateTime < DateTime.Now)
			{
				// The selection is saved or the saved file is removed, then both settings are
				// written, all before collection starts.
				if (KeepDataSelection) DataSelection.SaveState(Groups.SelectMany(g => g.Tasks));
				else DataSelection.ResetState();
				SaveKeepDataSelectionValue();
				SaveSkipLogFilesOlderThanDaysValue();
                if (!isInitial)
                {
                    Comments = Comments + Environment.NewLine + Strings.Resources.Diagnotics_Issue_Time_Text + IssueDateTime;
                }
				_godViewModel.CollectDiagnostics();
			}
			else if (IssueDateTime >= DateTime.Now)
			{
				MessageBox.Show(Strings.Resources.Diagnostics_Date_Error_Dialog_Message, Strings.Resources.Diagnostics_Date_Error_Dialog_Caption, MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		/// <summary>
		/// Example: a stored 7 matches no option, so the 5 entry is used; a stored 10 is taken as
		/// is.
		/// </summary>
		private ComboBoxDaysItem GetLogSkipOption()
		{
			var days = ReadSkipLogFilesOlderThanDaysValue();

			return _logSkipOptions.FirstOrDefault(o => o.Days == days)
			       ?? _logSkipOptions.First(o => o.Days >= DefaultSkipLogFileDays);
		}

		/// <summary>
		/// A missing or non-numeric value makes Int32.Parse throw. The exception is logged and
		/// DefaultSkipLogFileDays is returned instead.
		/// </summary>
		private static int ReadSkipLogFilesOlderThanDaysValue()
		{
			const string configName = "SkipLogFilesOlderThanDays";
			try
			{
				return Int32.Parse(ConfigurationManager.AppSettings[configName]);
			}
			catch(Exception exception)
			{
				Log.Error(String.Format("Cannot parse value of {0} from config, using default one.", configName), exception);
				return DefaultSkipLogFileDays;
			}
		}

		/// <summary>
		/// Writes to the executable's config file. The key must already exist there, because a
		/// missing entry fails and the failure is only logged.
		/// </summary>
		private void SaveSkipLogFilesOlderThanDaysValue()
		{
			const string configName = "SkipLogFilesOlderThanDays";
			try
			{
				System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				config.AppSettings.Settings[configName].Value = LogSkipOption.Days.ToString();
				config.Save(ConfigurationSaveMode.Modified);
			}
			catch (Exception exception)
			{
				Log.Error(String.Format("Cannot save value of {0} to config file.", configName), exception);
			}
		}

		/// <summary>
		/// A missing or unparsable value gives false.
		/// </summary>
		private static bool ReadKeepDataSelectionValue()
		{
			const string configName = "KeepDataSelection";
			try
			{
				return Boolean.Parse(ConfigurationManager.AppSettings[configName]);
			}
			catch (Exception exception)
			{
				Log.Error(String.Format("Cannot parse value of {0} from config, using default one.", configName), exception);
				return false;
			}
		}

		private void SaveKeepDataSelectionValue()
		{
			const string configName = "KeepDataSelection";
			try
			{
				System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
				config.AppSettings.Settings[configName].Value = KeepDataSelection.ToString();
				config.Save(ConfigurationSaveMode.Modified);
			}
			catch (Exception exception)
			{
				Log.Error(String.Format("Cannot save value of {0} to config file.", configName), exception);
			}
		}

		/// <summary>
		/// Any answer other than Yes counts as refusal.
		/// </summary>
		private bool ConfirmFileOverwrite()
		{
			var result = MessageBox.Show(
				Application.Current.MainWindow,
				String.Format(Strings.Resources.Diagnostics_Confirm_Overwrite_File_Question, FileName),
				Strings.Resources.Diagnostics_Confirm_Overwrite_File_Dialog_Title,
				MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

			return result == MessageBoxResult.Yes;
		}

		/// <summary>
		/// Only a confirmed dialog changes FileName; cancelling leaves it as it was. The dialog
		/// opens in the current file's folder.
		/// </summary>
		private void GetTargetFileName()
		{
			var fileDialog = new SaveFileDialog
			{
				DefaultExt = "zip",
				Filter = "Zip Files (*.zip)|*.zip|All Files (*.*)|*.*",
				InitialDirectory = Path.GetDirectoryName(FileName),
				FileName = FileName
			};

			var result = fileDialog.ShowDialog();
			if (result.HasValue && result.Value)
			{
				FileName = fileDialog.FileName;
			}
		}

		/// <summary>
		/// Paths already in either list are skipped, so picking the same file twice adds it once.
		/// Each new path goes to both the UI collection and the collector's list.
		/// </summary>
		private void AttachFiles()
		{
			var fileDialog = new OpenFileDialog
			{
				Multiselect = true,
				Filter = "All Files (*.*)|*.*",
				InitialDirectory = Path.GetDirectoryName(FileName),
				FileName = FileName
			};
			
			var result = fileDialog.ShowDialog();
			if (result.HasValue && result.Value)
			{
				foreach (var file in fileDialog.FileNames.Where(n => !AttachmentsCollection.Contains(n) && !Attachments.Contains(n)))
				{
					AttachmentsCollection.Add(file);
					Attachments.Add(file);
				}
			}
		}

		/// <summary>
		/// The selection is copied to an array before removal, so the loop never enumerates a list
		/// that the removals could change. Items that are not strings make the cast throw.
		/// </summary>
		private void DeleteSelectedAttachments(object attachments)
		{
			var attachmentsList = attachments as IList;
			if (attachmentsList == null || attachmentsList.Count == 0) return;

			foreach (var attachment in attachmentsList.Cast<string>().ToArray())
			{
				AttachmentsCollection.Remove(attachment);
				Attachments.Remove(attachment);
			}
		}

		/// <summary>
		/// Each task yields one (category, task) pair per category name, and the pairs are grouped
		/// by name and sorted by Description, so a task with categories A and B appears under both.
		/// Tasks with no category go into one extra entry added after sorting, which places it
		/// last.
		/// </summary>
		private List<TaskCategoryViewModel> GetCategories()
		{
			var categories = Groups
				.SelectMany(g => g.Tasks)
				.SelectMany(t => t.CategoryNames.Select(c => new {c, t}))
				.GroupBy(t => t.c)
				.Select(g => new TaskCategoryViewModel(g.Key, g.Select(i => i.t)))
				.OrderBy(c => c.Description)
				.ToList();

			var categoriesWithoutCategory = Groups
				.SelectMany(g => g.Tasks)
				.Where(t => t.CategoryNames.Count == 0)
				.ToList();

			if (categoriesWithoutCategory.Any())
			{
				categories.Add(new TaskCategoryViewModel(Strings.Resources.Diagnostics_Category_Without_Category, categoriesWithoutCategory));
			}

			return categories;
		}

		/// <summary>
		/// Only ActiveTasksCount changes trigger a recount. The Summary notification lets the view
		/// reread the label.
		/// </summary>
		void group_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "ActiveTasksCount")
			{
				CountActiveTasks();
				OnPropertyChanged("Summary");
			}
		}

		private void CountActiveTasks()
		{
			_selectedTasksCount = Groups.Select(g => g.Tasks.Count(t => t.ShouldExecute)).Aggregate(0, (a, b) => a + b);
		}

		/// <summary>
		/// A day count of 1 uses its own resource string. Every other count, including 0, is
		/// formatted into the other string using the current UI culture.
		/// </summary>
		private static ComboBoxDaysItem CreateComboBoxDaysItem(int days)
		{
			var name = days == 1 ? Strings.Resources.DIAGNCODE_VB1_7 : String.Format(CultureInfo.CurrentUICulture, Strings.Resources.DIAGNCODE_VB1_8, days);
				return new ComboBoxDaysItem(days, name );
		}
	}
}
