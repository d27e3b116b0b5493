using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using EvleTra.Utils.Filters;

namespace EvleTra.Utils.Services;

/// <summary>
/// Files shipped with the add-in: the add-in is the assembly whose code creates this service. Files
/// are looked for in that assembly's folder and its sub-folders; families also among its embedded
/// resources.
/// </summary>
public sealed class UtilFilesUploadService
{
    private readonly Document? _document;
    private readonly Assembly _addInAssembly;

    // NoInlining keeps the caller's frame, so GetCallingAssembly names the add-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public UtilFilesUploadService() : this(null, Assembly.GetCallingAssembly())
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public UtilFilesUploadService(Document document) : this(document, Assembly.GetCallingAssembly())
    {
    }

    private UtilFilesUploadService(Document? document, Assembly addInAssembly)
    {
        _document = document;
        _addInAssembly = addInAssembly;
    }

    /// <summary>
    /// The full path of the file, beside the add-in's assembly first, then in its sub-folders; the
    /// name is matched ignoring case. An empty string when it is not found.
    /// </summary>
    public string SearchUtilFileByAssemblyPath(string fileName)
    {
        string? folder = Path.GetDirectoryName(_addInAssembly.Location);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return string.Empty;
        }

        var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
        string? found = Directory.EnumerateFiles(folder, fileName, options).FirstOrDefault();
        if (found == null)
        {
            options.RecurseSubdirectories = true;
            found = Directory.EnumerateFiles(folder, fileName, options).FirstOrDefault();
        }

        return found ?? string.Empty;
    }

    /// <summary>
    /// Opens &lt;name&gt;.rvt shipped with the add-in; null when no such file is shipped.
    /// </summary>
    public Document? UploadRvtByAssemblyPath(string name)
    {
        string path = SearchUtilFileByAssemblyPath(name + ".rvt");
        return path.Length == 0 ? null : _document!.Application.OpenDocumentFile(path);
    }

    /// <summary>
    /// Loads &lt;familyName&gt;.rfa, a shipped file or else an embedded resource named
    /// "….&lt;familyName&gt;.rfa", in a transaction of its own. Null when neither exists or the
    /// document already holds the family.
    /// </summary>
    public Family? UploadFamilyFromRFA(string familyName)
    {
        string fileName = familyName + ".rfa";
        string path = SearchUtilFileByAssemblyPath(fileName);
        string? extractedFolder = null;

        if (path.Length == 0)
        {
            string? resourceName = _addInAssembly.GetManifestResourceNames()
                .FirstOrDefault(name => name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                return null;
            }

            // The host names a loaded family after its file, so the resource is written out under
            // the family's own name.
            extractedFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(extractedFolder);
            path = Path.Combine(extractedFolder, fileName);
            using (Stream resource = _addInAssembly.GetManifestResourceStream(resourceName)!)
            using (FileStream file = File.Create(path))
            {
                resource.CopyTo(file);
            }
        }

        try
        {
            using Transaction transaction = new Transaction(_document, "Загрузка семейства " + familyName);
            transaction.Start();
            _document!.LoadFamily(path, out Family family);
            transaction.Commit();
            return family;
        }
        finally
        {
            if (extractedFolder != null)
            {
                Directory.Delete(extractedFolder, true);
            }
        }
    }

    /// <summary>
    /// Copies into this document, in a transaction of its own, an instance of the category whose
    /// type is named typeName; its type comes with it. The caller deletes the returned ids of the
    /// copy and keeps the type. Names are compared ignoring case when ignoreCase is true. No ids
    /// when the source holds no such instance.
    /// </summary>
    public ICollection<ElementId> UploadFamilyFromExternalRVT(Document sourceDocument, BuiltInCategory category, string typeName, bool ignoreCase)
    {
        StringComparison comparison = ignoreCase ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;
        Element? instance = new FilterCollector(sourceDocument)
            .GetElementsOnHost(category, false)
            .FirstOrDefault(element => string.Equals(sourceDocument.GetElement(element.GetTypeId())?.Name, typeName, comparison));
        if (instance == null)
        {
            return new List<ElementId>();
        }

        using Transaction transaction = new Transaction(_document, "Загрузка типа " + typeName);
        transaction.Start();
        ICollection<ElementId> copiedIds = ElementTransformUtils.CopyElements(
            sourceDocument,
            new List<ElementId> { instance.Id },
            _document,
            null,
            new CopyPasteOptions());
        transaction.Commit();
        return copiedIds;
    }
}
