/*
 * Stores which diagnostic tasks were selected in an XML file under the product's selection-state
 * folder. SaveState writes one task element per selected task, keyed by description and category
 * tag. LoadState reads the file back and deselects every task it does not list. ResetState deletes
 * the file, so the next load leaves all tasks unchanged. Each public method catches and logs its
 * own errors, so failed reads or writes do not reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ValteMex.Diagnostics.Extensions;
using ValteMex.Logging;

namespace ValteMex.Diagnostics.ViewModel
{
	internal class DataSelection
	{
		/// <summary>
		/// Resolved once, from the product settings, when the type is first used.
		/// </summary>
		private static readonly string ConfigFilePath = Path.Combine(ExtensionManager.GetProductSettings().DiagnosticsSelectionStateFolder, DataSelectionConfigFile);
		private const string DataSelectionConfigFile = "DiagnosticsSelectionState.xml";
		private const string TaskElementName = "task";
		private const string CategoryAttributeName = "category";
		private const string DescriptionAttributeName = "description";
		private static readonly Log Log = new Log();

		public static void ResetState()
		{
			try
			{
				Log.Info(String.Format("Reset diagnostics data selection state (removing '{0}' file).", ConfigFilePath));
				if (File.Exists(ConfigFilePath)) File.Delete(ConfigFilePath);
			}
			catch (Exception e)
			{
				Log.Error(String.Format("Error while deleting  diagnostics data selection config file '{0}'.", ConfigFilePath), e);
			}
		}

		/// <summary>
		/// Only selected tasks are written, each with its description and CategoryTag. A null tasks
		/// argument returns before any file is written. A null description or tag makes XAttribute
		/// throw; the error is logged and the existing file is left as it was.
		/// </summary>
		public static void SaveState(IEnumerable<TaskViewModel> tasks)
		{
			try
			{
				Log.Info(String.Format("Saving diagnostics data selection state to '{0}' file.", ConfigFilePath));
				if (tasks == null) return;
				var selectedTasks = tasks.Where(t => t.ShouldExecute);
				var root = new XElement("configuration");
				foreach (var task in selectedTasks)
				{
					root.Add(new XElement(TaskElementName,
						new XAttribute(DescriptionAttributeName, task.Description), new XAttribute(CategoryAttributeName, task.CategoryTag)));
				}

				new XDocument(root).Save(ConfigFilePath);
			}
			catch (Exception e)
			{
				Log.Error(String.Format("Error while saving  diagnostics data selection state to '{0}' file.", ConfigFilePath), e);
			}
		}

		/// <summary>
		/// Example: with tasks A, B and C and a file listing only A, B and C are set not to execute
		/// and A keeps its current value. No task is ever set to execute here. A missing or
		/// unreadable file changes nothing.
		/// </summary>
		public static void LoadState(IEnumerable<TaskViewModel> tasks)
		{
			try
			{
				Log.Info(String.Format("Loading diagnostics data selection state from '{0}' file.", ConfigFilePath));
				var document = GetConfigurationDocument();
				if (document == null || document.Root == null || tasks == null) return;

				var shouldExecuteTasks = document.Root.Elements(TaskElementName).ToArray();
				foreach (var task in tasks)
				{
					var taskElement = shouldExecuteTasks.FirstOrDefault(t=>IsTaskSelected(t, task));
					if (taskElement == null) task.ShouldExecute = false;
				}
			}
			catch (Exception e)
			{
				Log.Error(String.Format("Error while loading  diagnostics data selection state from '{0}' file.", ConfigFilePath), e);
			}
		}

		private static XDocument GetConfigurationDocument()
		{
			try
			{
				if (!File.Exists(ConfigFilePath))
				{
					Log.Info(String.Format("Diagnostics data selection config file '{0}' does not exist. Default state (selected all) will be applied", ConfigFilePath));
					return null;
				}

				// A file containing a DTD fails to load, is logged, and yields null.
				var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
				using (var reader = XmlReader.Create(ConfigFilePath, settings))
				{
					return XDocument.Load(reader);
				}
			}
			catch (Exception e)
			{
				Log.Error(String.Format("Error while loading '{0}' file.", ConfigFilePath), e);
				return null;
			}
		}

		/// <summary>
		/// Both attributes must be present and match exactly, case included.
		/// </summary>
		private static bool IsTaskSelected(XElement taskElement, TaskViewModel taskViewModel)
		{
			var descriptionAttribute = taskElement.Attribute(DescriptionAttributeName);
			var categoryAttribute = taskElement.Attribute(CategoryAttributeName);

			return descriptionAttribute != null && categoryAttribute != null
			       && taskViewModel.Description == descriptionAttribute.Value && taskViewModel.CategoryTag == categoryAttribute.Value;
		}
	}
}
