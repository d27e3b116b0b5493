/*
 * Lets the user pick a cable tray whose name contains the SYNONIX prefix, asks for a route name in
 * a modal window, and then hands over to Revit's Create Similar command. Before posting that
 * command, it records the ids of existing cable trays and creates a hidden template tray with the
 * picked tray's type, width, height and level offset. When the posted command ends, OnCommandEnded
 * deletes the template by its unique id. It then writes the route name into the note parameter of
 * trays that were not recorded earlier. The two fields carry state from ExecuteCore to that later
 * handler.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using BrivoVex.Infrastructure.Filters;
using BrivoVex.Settings;
using BrivoVex.ViewModels;
using BrivoVex.Views.Windows;
using EvleTra.Telemetry;
using EvleTra.Utils.EventsCustom;
using EvleTra.Utils.Filters;
using EvleTra.Utils.Services;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BrivoVex.Commands
{
	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class CreateSimilarCableTrayCommand : TelemetryExternalCommandBase
	{
		/// <summary>
		/// Ids taken before any tray is created; DoAdditionalActions treats every cable tray id
		/// missing from this list as new.
		/// </summary>
		private List<ElementId> cableTraysExistingIds;
		// Переменная для названия маршрута, куда будет записано название трассы.
		private string routeNameNote = string.Empty;
		protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
		{
			// Получим ссылку на UIApplication
			var revitApp = commandData.Application;
			// Ссылка на UIDocument
			var revitUIDoc = revitApp.ActiveUIDocument;
			// Ссылка на Document
			var revitDoc = revitUIDoc.Document;
			// Ссылка на активный вид
			var activedView = revitDoc.ActiveView;

			// выбираем объект
			var revitSelect = revitUIDoc.Selection;
			ISelectionFilter selFilter = new CableTrayTypeBimFilter();

			Reference reference = null;
			// Подсказка, отображаемая в строке состояния ревита
			string hintPick = "Выберите лоток для копирования.";
			try
			{
				reference = revitSelect.PickObject(ObjectType.Element, selFilter, hintPick); //  for reference, select element
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException)
			{
				return Result.Cancelled;
			}
			// Guards against a null pick result: the user is notified and the command ends before
			// any transaction, leaving the model unchanged.
			if (reference == null)
			{
				string title = "Создание подобного лотка";
				string message_not_tray = $"Лоток не выбран.";
				NotificationManager.Show(title, message_not_tray);
				return Result.Cancelled;
			}


			var selectTray = revitDoc.GetElement(reference.ElementId);
			// Contains is an ordinal, case-sensitive substring test, so the prefix may appear
			// anywhere in the tray name.
			if (!selectTray.Name.Contains(StaticAppSettings.SYNONIX_PREFICS))
			{
				string title = "Создание подобного лотка";
				string message_not_tray = $"Выберите кабельный лоток SYNONIX.";
				NotificationManager.Show(title, message_not_tray);
				return Result.Cancelled;
			}
			// Taken before the template tray exists and before Create Similar runs, so a later
			// difference with this list yields only trays added afterwards.
			cableTraysExistingIds = new FilterCollector(revitDoc)
				.GetElementsOnHost(BuiltInCategory.OST_CableTray, false)
				.Select(el => el.Id).ToList();

			// Создаем WPF окно
			var revitWindowService = new GetRevitWindowService(commandData);
			var ownerWindow = revitWindowService.Get(); // получаем окно Revit
			var vm = new CreateSimularTrayVM();
			var window = new CreateSimilarTrayWindow()
			{
				Owner = ownerWindow,
				DataContext = vm
			};
			// Показываем модальное окно
			window.ShowDialog();


			// Получаем переменные из WPF
			vm = (CreateSimularTrayVM)window.DataContext;
			// Kept in a field because the note is written later, in the CommandEnded handler, not
			// in this method.
			routeNameNote = vm.RouteName;

			// The dialog was closed without confirming, so the command stops here.
			if (vm.IsDoCoreCommand == false)
			{
				revitSelect.Dispose();
				return Result.Cancelled;
			}

			// Получаем ширину и высоту кабельного лотка
			var selectedCableTrayWidth = selectTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).AsDouble();
			var selectedCableTrayHeight = selectTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).AsDouble();
			var selectedTrayOffset = selectTray.get_Parameter(BuiltInParameter.RBS_OFFSET_FROM_LEVEL).AsDouble();
			CableTray cableTray = null;
			try
			{

				using (Transaction t = new Transaction(revitDoc, "Создание подобного лотка"))
				{
					t.Start();
					// Создаем кабельный лоток
					ElementId trayTypeId = selectTray.GetTypeId();

					// A 0.1-foot segment at the origin on the active view's level; its UniqueId is
					// passed to RemoveTemplateTrays for deletion.
					cableTray = CableTray.Create(revitDoc, trayTypeId, new XYZ(0, 0, 0), new XYZ(0.1, 0, 0), activedView.LevelId);

					View cView = revitDoc.ActiveView;

					// Hidden in the active view so the temporary tray stays out of sight while
					// Create Similar is in progress.
					if (cableTray.CanBeHidden(cView))
					{
						cView.HideElements(new List<ElementId> { cableTray.Id });
					}

					cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(selectedCableTrayWidth);
					cableTray.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).Set(selectedCableTrayHeight);
					cableTray.LevelOffset = selectedTrayOffset;
					

					t.Commit();

					// The same transaction object is started again after its commit; PostCommand
					// only queues Create Similar, which runs after ExecuteCore returns, using the
					// selection set here.
					t.Start();
					revitSelect.SetElementIds(new List<ElementId>() { selectTray.Id });
					revitApp.PostCommand(RevitCommandId.LookupPostableCommandId(PostableCommand.CreateSimilar));
					t.Commit();
				}
				// The template's UniqueId is stored under key 0; RemoveTemplateTrays deletes every
				// value in the dictionary.
				CustomEventArgs eventArgs = new CustomEventArgs(new Dictionary<int, object>() { { 0, cableTray.UniqueId } });
				var monitorCommand = new RevitCommandEndedMonitor(revitApp, eventArgs);
				// Cleanup and note writing happen only when this monitor raises CommandEnded.
				monitorCommand.CommandEnded += OnCommandEnded;
				return Result.Succeeded;
			}
			catch (Exception ex)
			{
				// Any exception is shown as an error; disposing an uncommitted transaction rolls
				// back its changes.
				NotificationManager.Show("Создание подобного лотка", ex.Message, NotificationType.Error);
				return Result.Failed;
			}

		}
		/// <summary>
		/// Обработчик для завершения команды "CreateSimilar", метод для действий после завершения команды
		/// </summary>
		/// <param name="rDoc">Документ Revit</param>
		/// <param name="e">ЗАРАНЕЕ созданные данные, передаваемые в событие CommandEnded</param>
		private void OnCommandEnded(Document rDoc, CustomEventArgs e)
		{
			RemoveTemplateTrays(rDoc, e);
			DoAdditionalActions(rDoc);
		}
		/// <summary>
		/// Удаление временных шаблонов лотков
		/// </summary>
		/// <param name="rDoc">Документ Revit</param>
		/// <param name="e">Созданные данные о лотках-шаблонах, передаваемые в событие CommandEnded</param>
		private void RemoveTemplateTrays(Document rDoc, CustomEventArgs e)
		{
			using (Transaction t = new Transaction(rDoc, "Удаление макета крепления"))
			{
				t.Start();
				foreach (var templateUniqueId in e.Args.Values)
				{
					// Each value is a UniqueId string, resolved to the element's current id before
					// deletion.
					ElementId templateTrayId = rDoc.GetElement(templateUniqueId.ToString()).Id;
					if (templateTrayId != null)
					{
						rDoc.Delete(templateTrayId);
					}

				}
				t.Commit();
			}
		}

		/// <summary>
		/// Выполнить действия над скопированным семейством после команды CreateSimilar
		/// </summary>
		/// <param name="rDoc">Документ Revit</param>
		private void DoAdditionalActions(Document rDoc)
		{
			using (Transaction t = new Transaction(rDoc, "Установка параметров"))
			{
				t.Start();
				var eListAll = new FilterCollector(rDoc)
				.GetElementsOnHost(BuiltInCategory.OST_CableTray, false)
				.Select(el => el.Id).ToList();
				// Except compares ids by value and drops duplicates: a snapshot of {1,2} and a
				// current list of {1,2,3,4} give {3,4}.
				var newTrayIds = eListAll.Except(cableTraysExistingIds).ToList();
				foreach (var trayId in newTrayIds)
				{
					var tray = rDoc.GetElement(trayId);
					// The null-conditional skips trays that lack the note parameter.
					tray.LookupParameter(StaticAppSettings.ADSK_NOTE_PARAM)?.Set(routeNameNote);
				}
				t.Commit();

			}
		}
	}
}
