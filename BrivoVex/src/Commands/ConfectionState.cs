/*
 * Starting from one MEP curve, this walks the connector graph, alternating between curves and
 * fittings, to collect a connected run of cable trays and their fittings. From a curve's end
 * connectors, SearchFittings keeps the family instances whose family name, in lower case, contains
 * a configured marker. For each such fitting, SearchCables follows its end connectors to cable
 * trays, which go back into SearchFittings. The two methods call each other until no new ids turn
 * up. Curves and Fittings are both the results and the visited sets, so InvokeSearch should be
 * called once after construction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using BrivoVex.Settings;

namespace BrivoVex.Commands;

internal class ConfectionState
{
    internal MEPCurve MepCurve { get; }

    internal List<ElementId> Curves { get; }

    internal List<ElementId> Fittings { get; }


    internal ConfectionState(MEPCurve mepCurve)
    {
        MepCurve = mepCurve ?? throw new ArgumentNullException(nameof(mepCurve));

        // The seed curve is marked visited from the start, so a path that leads back to it through
        // a fitting stops there.
        Curves = [MepCurve.Id];

        Fittings = [];
    }

    internal void InvokeSearch() => SearchFittings(MepCurve);


    private void SearchFittings(MEPCurve curve)
    {
        if (curve?.ConnectorManager == null)
            return;

        // Connectors are ordered by Id, so First and Last are the lowest- and highest-numbered
        // connectors, whatever their place in the model.
        List<Connector> connectors = [.. curve.ConnectorManager.Connectors
                                              .Cast<Connector>()
                                              .OrderBy(c => c.Id)];

        var validFittings = new List<Connector>();
        if (connectors.Any())
        {
            var firstConnRefs = GetConnRefs(connectors.First());
            if (firstConnRefs.Any())
            {
                // At each end, only the lowest- and highest-Id connected connectors are kept; any
                // in between are skipped, and when there is just one, Distinct below collapses the
                // pair.
                validFittings.Add(firstConnRefs.First());
                validFittings.Add(firstConnRefs.Last());
            }

            var lastConnRefs = GetConnRefs(connectors.Last());
            if (lastConnRefs.Any())
            {
                validFittings.Add(lastConnRefs.First());
                validFittings.Add(lastConnRefs.Last());
            }
        }

        foreach (var conn in validFittings.Distinct())
        {
            var fitting = conn?.Owner as FamilyInstance;

            // The family name is lower-cased before the test, so a marker that holds upper-case
            // letters can never match; the Fittings check stops cycles and repeat visits.
            if (fitting != null
                && fitting.Symbol.FamilyName.ToLower().Contains(StaticAppSettings.CONN_FITTING_CONTROL_NAME)
                && !Fittings.Contains(fitting.Id))
            {
                Fittings.Add(fitting.Id);

                // This is mutual recursion with SearchFittings, so the stack depth grows with the
                // length of the connected chain.
                SearchCables(fitting);
            }
        }
    }

    private void SearchCables(FamilyInstance? instance)
    {
        if (instance?.MEPModel?.ConnectorManager == null)
            return;

        List<Connector> connectors = [.. instance.MEPModel.ConnectorManager.Connectors
                                               .Cast<Connector>()
                                               .OrderBy(c => c.Id)];
        var validCurves = new List<Connector>();
        if (connectors.Any())
        {
            var firstConnRefs = GetConnRefs(connectors.First());
            // Unlike SearchFittings, only the lowest-Id connected connector is taken at each end.
            if (firstConnRefs.Any())
                validCurves.Add(firstConnRefs.First());

            var lastConnRefs = GetConnRefs(connectors.Last());
            if (lastConnRefs.Any())
                validCurves.Add(lastConnRefs.First());
        }

        foreach (var conn in validCurves.Distinct())
        {
            // Only CableTray owners continue the walk; other curve types or a fitting joined
            // straight to a fitting end the branch here.
            if (conn?.Owner is CableTray cableTray
                && !Curves.Contains(cableTray.Id))
            {
                Curves.Add(cableTray.Id);

                SearchFittings(cableTray);
            }
        }
    }

    private List<Connector> GetConnRefs(Connector? connector)
    {
        if (connector == null)
            return [];

        try
        {
            return [.. connector.AllRefs
                               .Cast<Connector>()
                               .Where(c => c != null && c.Owner != null)
                               .OrderBy(c => c.Id)
                               .Distinct()];
        }
        catch
        {
            // Any exception while reading AllRefs turns into an empty list, so that connector is
            // treated as unconnected and the walk goes on.
            return [];
        }
    }
}
