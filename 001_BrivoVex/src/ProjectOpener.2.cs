using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;
using System;
using System.IO;
using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

public class ProjectOpener
{
    public static Document OpenRvtProject(UIApplication uiApp, string relativeFileName)
    {
        Application app = uiApp.Application;
        var version = app.VersionNumber;
        string rvtVersionsFol = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string revitAddInsCommonFolder = Path.Combine(rvtVersionsFol, "Autodesk", "Revit", "Addins", "Common", "SYNONIX", "Resources", "Assets", "Projects", relativeFileName);
        // A missing file shows an error and returns null, so callers must check the result.
        if (!File.Exists(revitAddInsCommonFolder))
        {
            NotificationManager.Show("Открытие проекта",
                       "Файл не найден:\n" + revitAddInsCommonFolder,
                       NotificationType.Error);
            return null;
        }
        var path = ModelPathUtils.ConvertUserVisiblePathToModelPath(revitAddInsCommonFolder);
        // Skips the audit; a workshared file stays tied to its central model.
        OpenOptions openOptions = new()
        {
            Audit = false,
            DetachFromCentralOption = DetachFromCentralOption.DoNotDetach,
        };
        // Opens in the background to get a Document to return; the call below then shows it in a
        // window and makes it active.
        var document = app.OpenDocumentFile(path, openOptions);        
        if (document is not null)
            uiApp.OpenAndActivateDocument(revitAddInsCommonFolder);
        return document;
    }
}
