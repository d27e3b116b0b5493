// Stands in for the host's API (ElementTransformUtils, CopyPasteOptions): copies, moves and mirrors in the model.
namespace Autodesk.Revit.DB;

public enum DuplicateTypeAction { Abort = 0, UseDestinationTypes = 1 }

public interface IDuplicateTypeNamesHandler
{
    DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
}

public partial class DuplicateTypeNamesHandlerArgs
{
    internal DuplicateTypeNamesHandlerArgs(Document document) { Document = document; }
    public Document Document { get; }
}

public partial class CopyPasteOptions
{
    internal IDuplicateTypeNamesHandler? Handler;
    public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => Handler = handler;
}

public static partial class ElementTransformUtils
{
    public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
        CopyElements(document, [elementToCopy], translation);

    /// <summary>Copies within the document, moved by <paramref name="translation"/>; connections among the copies are kept.</summary>
    public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementsToCopy, XYZ translation)
    {
        var sources = elementsToCopy.Select(id => document.GetElement(id)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("An element to copy is not in the document.")).ToList();
        var map = new Dictionary<Element, Element>();
        foreach (var source in sources)
        {
            var copy = source.CloneInto(document);
            copy.Location?.Move(translation);
            map[source] = copy;
        }
        Reconnect(map);
        return map.Values.Select(c => c.Id).ToList();
    }

    /// <summary>Copies from another document: the elements' types (and families) come along unless the destination
    /// already holds a type of that name, which is then used instead.</summary>
    public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
        Document destinationDocument, Transform? transform, CopyPasteOptions options)
    {
        if (sourceDocument == destinationDocument)
            throw new Autodesk.Revit.Exceptions.ArgumentException("The source and destination documents are the same.");
        var sources = elementsToCopy.Select(id => sourceDocument.GetElement(id)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("An element to copy is not in the source document.")).ToList();

        var typeMap = new Dictionary<ElementId, ElementId>();
        var duplicates = new List<ElementId>();
        foreach (var type in sources.Select(e => sourceDocument.GetElement(e.GetTypeId())).OfType<ElementType>().Distinct())
        {
            var existing = destinationDocument.Elements.Values.OfType<ElementType>()
                .FirstOrDefault(t => t.GetType() == type.GetType() && t.Name == type.Name && t.FamilyName == type.FamilyName);
            if (existing is not null)
            {
                typeMap[type.Id] = existing.Id;
                duplicates.Add(existing.Id);
            }
        }
        if (duplicates.Count > 0 && options?.Handler is { } handler
            && handler.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs(destinationDocument)) == DuplicateTypeAction.Abort)
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("Copying was cancelled on duplicate type names.");

        foreach (var type in sources.Select(e => sourceDocument.GetElement(e.GetTypeId())).OfType<ElementType>().Distinct())
            if (!typeMap.ContainsKey(type.Id))
                typeMap[type.Id] = CopyType(type, destinationDocument).Id;

        var map = new Dictionary<Element, Element>();
        foreach (var source in sources)
        {
            var copy = source.CloneInto(destinationDocument);
            if (typeMap.TryGetValue(source.GetTypeId(), out var typeId))
                copy.TypeId = typeId;
            copy.LevelId = MatchLevel(sourceDocument, source.LevelId, destinationDocument);
            if (copy is FamilyInstance instance)
            {
                instance.HostId = ElementId.InvalidElementId;
                instance.SuperComponentId = ElementId.InvalidElementId;
            }
            if (transform is not null && copy.Location is { } location)
                location.Apply(transform);
            map[source] = copy;
        }
        Reconnect(map);
        return map.Values.Select(c => c.Id).ToList();
    }

    public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
    {
        var element = document.GetElement(elementToMove)
            ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
        if (element.Location is null || !element.Location.Move(translation))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element cannot be moved.");
    }

    /// <summary>Mirrors the elements about the plane; with <paramref name="mirrorCopies"/> the originals stay and
    /// mirrored copies are made. Returns the ids of the copies (none when mirroring in place).</summary>
    public static IList<ElementId> MirrorElements(Document document, ICollection<ElementId> elementsToMirror, Plane plane, bool mirrorCopies)
    {
        var reflection = Transform.CreateReflection(plane);
        var targets = mirrorCopies
            ? CopyElements(document, elementsToMirror, XYZ.Zero).Select(id => document.GetElement(id)!).ToList()
            : elementsToMirror.Select(id => document.GetElement(id)!).ToList();
        foreach (var element in targets)
        {
            switch (element)
            {
                case FamilyInstance instance:
                    instance.Mirror(reflection);
                    break;
                // Only family instances and elements located by a curve are changed in this stub;
                // any other element, or an id not in the document, is passed over without an
                // error, whereas the host either mirrors an element or throws.
                case { Location: LocationCurve lc }:
                    lc.Curve = lc.Curve.CreateTransformed(reflection);
                    break;
            }
        }
        return mirrorCopies ? targets.Select(e => e.Id).ToList() : new List<ElementId>();
    }

    private static ElementType CopyType(ElementType type, Document destination)
    {
        if (type is FamilySymbol symbol)
        {
            var family = destination.Elements.Values.OfType<Family>().FirstOrDefault(f => f.Name == symbol.Family.Name)
                ?? (Family)symbol.Family.CloneInto(destination);
            var copy = (FamilySymbol)symbol.CloneInto(destination);
            copy.FamilyId = family.Id;
            return copy;
        }
        var copied = (ElementType)type.CloneInto(destination);
        if (copied is MEPCurveType curveType && type is MEPCurveType sourceCurveType)
        {
            curveType.UnionFittingId = sourceCurveType.UnionFittingId is { } u && type.Document.GetElement(u) is ElementType ut ? CopyType(ut, destination).Id : ElementId.InvalidElementId;
            curveType.ElbowFittingId = sourceCurveType.ElbowFittingId is { } e && type.Document.GetElement(e) is ElementType et ? CopyType(et, destination).Id : ElementId.InvalidElementId;
        }
        return copied;
    }

    private static ElementId MatchLevel(Document source, ElementId levelId, Document destination)
    {
        if (source.GetElement(levelId) is not Level level)
            return ElementId.InvalidElementId;
        var levels = destination.Elements.Values.OfType<Level>().ToList();
        return (levels.FirstOrDefault(l => l.Name == level.Name)
                ?? levels.OrderBy(l => Math.Abs(l.Elevation - level.Elevation)).FirstOrDefault())?.Id ?? ElementId.InvalidElementId;
    }

    /// <summary>Connections between two copied elements are made again between their copies.</summary>
    private static void Reconnect(Dictionary<Element, Element> map)
    {
        static IReadOnlyList<Connector> ConnectorsOf(Element e) => e switch
        {
            MEPCurve curve => curve.ConnectorManager.Connectors.Cast<Connector>().ToList(),
            FamilyInstance instance => instance.Connectors,
            _ => []
        };

        foreach (var (source, copy) in map)
        {
            var sourceConnectors = ConnectorsOf(source);
            var copyConnectors = ConnectorsOf(copy);
            for (var i = 0; i < sourceConnectors.Count && i < copyConnectors.Count; i++)
                foreach (var other in sourceConnectors[i].Refs)
                {
                    if (!map.TryGetValue(other.Owner, out var otherCopy)) continue;
                    var target = ConnectorsOf(otherCopy).FirstOrDefault(c => c.Id == other.Id);
                    if (target is not null && !copyConnectors[i].IsConnectedTo(target))
                        Connector.Link(copyConnectors[i], target);
                }
        }
    }
}
