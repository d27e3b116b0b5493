// Stands in for the host's API (Autodesk.Revit.DB.Document): an in-memory model with an undo journal.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB;

public partial class Document : IDisposable
{
    internal enum ChangeKind { Added, Modified, Deleted }
    internal sealed record Change(ElementId Id, ChangeKind Kind, Action Undo);

    internal readonly SortedDictionary<long, Element> Elements = new();
    internal readonly List<Change> Journal = new();
    internal readonly List<object> OpenScopes = new(); // Transaction / SubTransaction / TransactionGroup, innermost last
    private long _nextId = 100000;
    internal int SetupDepth;

    internal Document(Application application, string title, string pathName, bool isFamilyDocument = false)
    {
        Application = application;
        Title = title;
        PathName = pathName;
        IsFamilyDocument = isFamilyDocument;
        Create = new Creation.Document(this);
        application.Documents.Insert(this);
        // What every project carries from the start.
        StandInSetup(() =>
        {
            Add(new Autodesk.Revit.DB.Electrical.CableTraySizes());
            if (!isFamilyDocument)
                ProjectInformation = Add(new ProjectInfo());
        });
    }

    public Application Application { get; }
    public string Title { get; internal set; }
    public string PathName { get; internal set; }
    public bool IsFamilyDocument { get; }
    public bool IsValidObject { get; private set; } = true;
    public bool IsModifiable => OpenScopes.OfType<Transaction>().Any();
    public Creation.Document Create { get; }
    public View? ActiveView { get; internal set; }
    public ProjectInfo? ProjectInformation { get; private set; }

    /// <summary>Loads the family a .rfa file carries (see Application.StandInRegisterFamilyFile); false, with no family,
    /// when a family of that name is already loaded.</summary>
    public bool LoadFamily(string filename, out Family family)
    {
        family = null!;
        if (!System.IO.File.Exists(filename))
            throw new Autodesk.Revit.Exceptions.FileNotFoundException($"The file '{filename}' does not exist.");
        CheckModifiable();
        var name = System.IO.Path.GetFileNameWithoutExtension(filename);
        if (Elements.Values.OfType<Family>().Any(f => f.Name == name))
            return false;
        var contents = Application.FamilyContentsOf(filename);
        family = StandInAddFamily(name, contents?.Category ?? BuiltInCategory.OST_GenericModel, contents?.PlacementType ?? FamilyPlacementType.OneLevelBased);
        contents?.Build(family);
        return true;
    }

    // What the user interface keeps per document: the selection and the queued answers to picks.
    internal readonly List<ElementId> SelectedIds = new();
    internal readonly Queue<object> PickQueue = new();

    public Element? GetElement(ElementId id) => id is not null && Elements.TryGetValue(id.Value, out var e) ? e : null;
    public Element? GetElement(Reference reference) => reference is null ? null : GetElement(reference.ElementId);
    public Element? GetElement(string uniqueId) => Elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

    public ICollection<ElementId> Delete(ElementId elementId)
    {
        var element = GetElement(elementId)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
        var ids = new List<ElementId>();
        CollectDeletion(element, ids);
        foreach (var id in ids)
            Remove(Elements[id.Value]);
        return ids;
    }

    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        var deleted = new List<ElementId>();
        foreach (var id in elementIds.ToList())
            if (Elements.ContainsKey(id.Value))
                deleted.AddRange(Delete(id));
        return deleted;
    }

    /// <summary>
    /// Does nothing in this stub, whereas the host recalculates the geometry and dependent values
    /// of changed elements. This in-memory model derives nothing that would need updating.
    /// </summary>
    public void Regenerate() { }

    /// <summary>
    /// saveModified is ignored and nothing is written to disk, whereas the host saves a modified
    /// document before closing when it is true.
    /// </summary>
    public bool Close(bool saveModified)
    {
        if (OpenScopes.Count > 0)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has an open transaction.");
        if (Application.ActiveDocument == this)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active document cannot be closed by the API.");
        IsValidObject = false;
        Application.Documents.Erase(this);
        return true;
    }

    public void Dispose() { }

    public override string ToString() => Title;

    // ---- the model's own bookkeeping ----

    internal ElementId NewId() => new(_nextId++);

    internal void CheckModifiable()
    {
        if (SetupDepth == 0 && !IsModifiable)
            throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException(
                "Attempt to modify the model outside of transaction.");
    }

    internal void Record(ElementId id, ChangeKind kind, Action undo)
    {
        CheckModifiable();
        if (OpenScopes.Count > 0 && SetupDepth == 0)
            Journal.Add(new Change(id, kind, undo));
    }

    internal T Add<T>(T element) where T : Element
    {
        CheckModifiable();
        element.Attach(this, NewId());
        Elements[element.Id.Value] = element;
        foreach (var binding in Bindings)
            binding.ApplyTo(element);
        Record(element.Id, ChangeKind.Added, () => { Elements.Remove(element.Id.Value); element.IsDeleted = true; });
        return element;
    }

    private void CollectDeletion(Element element, List<ElementId> ids)
    {
        if (ids.Contains(element.Id))
            return;
        ids.Add(element.Id);
        foreach (var dependent in Elements.Values.Where(e => e.DependsOn(element)).ToList())
            CollectDeletion(dependent, ids);
    }

    private void Remove(Element element)
    {
        CheckModifiable();
        element.OnDeleting();
        Elements.Remove(element.Id.Value);
        element.IsDeleted = true;
        Record(element.Id, ChangeKind.Deleted, () => { Elements[element.Id.Value] = element; element.IsDeleted = false; });
    }

    internal void Undo(int fromIndex)
    {
        for (var i = Journal.Count - 1; i >= fromIndex; i--)
            Journal[i].Undo();
        Journal.RemoveRange(fromIndex, Journal.Count - fromIndex);
    }

    internal void RaiseChanged(List<Change> changes)
    {
        var added = changes.Where(c => c.Kind == ChangeKind.Added).Select(c => c.Id).Distinct().ToList();
        var deleted = changes.Where(c => c.Kind == ChangeKind.Deleted).Select(c => c.Id).Distinct().ToList();
        // An element added then deleted inside one transaction is neither.
        var both = added.Intersect(deleted).ToList();
        added.RemoveAll(both.Contains);
        deleted.RemoveAll(both.Contains);
        var modified = changes.Where(c => c.Kind == ChangeKind.Modified).Select(c => c.Id)
            .Where(id => !added.Contains(id) && !deleted.Contains(id) && !both.Contains(id)).Distinct().ToList();
        if (added.Count + deleted.Count + modified.Count == 0)
            return;
        Application.RaiseDocumentChanged(new DocumentChangedEventArgs(this, added, modified, deleted));
    }

    /// <summary>Stand-in setup API: a level at that elevation (feet).</summary>
    public Level StandInAddLevel(string name, double elevation)
    {
        Level level = null!;
        StandInSetup(() =>
        {
            level = Add(new Level { BuiltInCategory = BuiltInCategory.OST_Levels });
            level.Elevation = elevation;
            level.Name = name;
        });
        return level;
    }

    /// <summary>Stand-in setup API: a plan view of the level, made the active view.</summary>
    public View StandInAddActiveView(string name, Level level)
    {
        View view = null!;
        StandInSetup(() =>
        {
            view = Add(new View { ViewType = ViewType.FloorPlan, LevelId = level.Id });
            view.Name = name;
        });
        ActiveView = view;
        return view;
    }

    /// <summary>Stand-in setup API: a cable tray type (family "Cable Tray with Fittings") whose new trays get these sizes (feet).</summary>
    public Autodesk.Revit.DB.Electrical.CableTrayType StandInAddCableTrayType(string name, double defaultWidth = 0.5, double defaultHeight = 0.25)
    {
        Autodesk.Revit.DB.Electrical.CableTrayType type = null!;
        StandInSetup(() =>
        {
            type = Add(new Autodesk.Revit.DB.Electrical.CableTrayType
            {
                BuiltInCategory = BuiltInCategory.OST_CableTray,
                StandInDefaultWidth = defaultWidth,
                StandInDefaultHeight = defaultHeight
            });
            type.Name = name;
            type.AddParameter("Family Name", StorageType.String, "Cable Tray with Fittings", true, BuiltInParameter.ALL_MODEL_FAMILY_NAME);
        });
        return type;
    }

    /// <summary>Stand-in setup API: a loaded family of that category; add its types with Family.StandInAddSymbol.</summary>
    public Family StandInAddFamily(string name, BuiltInCategory category, FamilyPlacementType placementType = FamilyPlacementType.OneLevelBased,
        PartType partType = PartType.Normal)
    {
        Family family = null!;
        void Build()
        {
            family = Add(new Family { BuiltInCategory = category, FamilyPlacementType = placementType, PartType = partType });
            family.Name = name;
        }
        if (IsModifiable) Build(); else StandInSetup(Build);
        return family;
    }

    internal sealed record Binding(string Name, StorageType StorageType, HashSet<BuiltInCategory> Categories, bool IsInstance, ForgeTypeId? DataType)
    {
        public void ApplyTo(Element element)
        {
            if (element is Family || element.LookupParameter(Name) is not null || !Categories.Contains(element.BuiltInCategory))
                return;
            // Instance bindings go on the model elements of the categories, type bindings on their types.
            if (IsInstance == element is ElementType)
                return;
            element.AddParameter(Name, StorageType, null, false, BuiltInParameter.INVALID, DataType);
        }
    }

    internal readonly List<Binding> Bindings = new();

    /// <summary>Stand-in setup API: a project (or shared) parameter bound to those categories, on their elements
    /// (<paramref name="isInstance"/>) or on their types; existing and future elements get it, without a value.</summary>
    public void StandInBindParameter(string name, StorageType storageType, bool isInstance, ForgeTypeId? dataType, params BuiltInCategory[] categories)
    {
        var binding = new Binding(name, storageType, categories.ToHashSet(), isInstance, dataType);
        Bindings.Add(binding);
        foreach (var element in Elements.Values.ToList())
            binding.ApplyTo(element);
    }

    /// <summary>Stand-in setup API: runs model-building code without a transaction and outside the undo journal.</summary>
    public void StandInSetup(Action build)
    {
        SetupDepth++;
        try { build(); }
        finally { SetupDepth--; }
    }
}
