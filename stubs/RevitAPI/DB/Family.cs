// Stands in for the host's API (Family, FamilySymbol): not the host's own code.
namespace Autodesk.Revit.DB;

public partial class Family : Element
{
    public Category? FamilyCategory => Category;
    public bool IsEditable => true;
    public bool IsInPlace => false;

    public ISet<ElementId> GetFamilySymbolIds() =>
        new HashSet<ElementId>(Document.Elements.Values.OfType<FamilySymbol>().Where(s => s.FamilyId == Id).Select(s => s.Id));

    internal override bool DependsOn(Element other) => base.DependsOn(other);
}

public partial class FamilySymbol : ElementType
{
    private bool _isActive;

    internal ElementId FamilyId { get; set; } = ElementId.InvalidElementId;

    public Family Family => (Family)Document.GetElement(FamilyId)!;
    public override string FamilyName => Document?.GetElement(FamilyId)?.Name ?? "";
    public bool IsActive => _isActive;

    public void Activate()
    {
        if (_isActive) return;
        Modify(() => _isActive = false);
        _isActive = true;
    }

    internal override bool DependsOn(Element other) => FamilyId == other.Id || base.DependsOn(other);
}
