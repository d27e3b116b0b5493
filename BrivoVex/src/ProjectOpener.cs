/*
 * Opens a Revit project from a fixed folder under the user's roaming application data, showing an
 * error notification and returning null when the file is missing, otherwise opening it and making
 * it the active UI document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;
using System;
using System.IO;

public class ProjectOpener
{
    public static Document OpenRvtProject(UIApplication uiApp, string relativeFileName)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        // The relative name is combined last, so it may contain subfolders.
        var fullPath = Path.Combine(appData, "Autodesk", "Revit", "Addins", "Common", "SYNONIX", "Resources", "Assets", "Projects", relativeFileName);

        // Проверка существования файла
        if (!File.Exists(fullPath))
        {
            NotificationManager.Show(
                "Открытие проекта",
                $"Файл не найден:\n{fullPath}",
                NotificationType.Error
            );
            return null;
        }
        ModelPath path = ModelPathUtils.ConvertUserVisiblePathToModelPath(fullPath);
        var openOptions = new OpenOptions()
        {
            Audit = false,
            DetachFromCentralOption = DetachFromCentralOption.DoNotDetach
        };

        Document doc = uiApp.Application.OpenDocumentFile(path, openOptions);
        if (doc != null )
        {
            // Activation goes by path; the caller still receives the document returned above.
            uiApp.OpenAndActivateDocument(fullPath);
        }

        return doc;
    }
}
