/*
 * Holds the immutable outcome of a connector fitting insertion, created only through the three
 * static factories. Success carries a fitting element id and a tray reference value. Unsupported
 * and Failed carry just a message, with a null id and an empty reference value. Status is what
 * tells callers which case they have.
 */
using Autodesk.Revit.DB;

namespace BrivoVex.Features.TrayElementPlacement.Services
{
    internal sealed class ConnectorFittingInsertionResult
    {
        private ConnectorFittingInsertionResult(
            ConnectorFittingInsertionStatus status,
            string message,
            ElementId fittingElementId,
            string trayReferenceValue)
        {
            Status = status;
            // A null message is stored as an empty string, so readers of Message never need a null
            // check.
            Message = message ?? string.Empty;
            FittingElementId = fittingElementId;
            // Null is normalised to empty here too, so TrayReferenceValue is never null in any
            // status.
            TrayReferenceValue = trayReferenceValue ?? string.Empty;
        }

        public ConnectorFittingInsertionStatus Status { get; }

        public string Message { get; }

        /// <summary>
        /// Null for Unsupported and Failed results; check Status before using this id.
        /// </summary>
        public ElementId FittingElementId { get; }

        public string TrayReferenceValue { get; }

        public static ConnectorFittingInsertionResult Success(
            ElementId fittingElementId,
            string trayReferenceValue,
            string message = "")
        {
            return new ConnectorFittingInsertionResult(
                ConnectorFittingInsertionStatus.Succeeded,
                message,
                fittingElementId,
                trayReferenceValue);
        }

        public static ConnectorFittingInsertionResult Unsupported(string message)
        {
            return new ConnectorFittingInsertionResult(
                ConnectorFittingInsertionStatus.Unsupported,
                message,
                null,
                string.Empty);
        }

        public static ConnectorFittingInsertionResult Failed(string message)
        {
            return new ConnectorFittingInsertionResult(
                ConnectorFittingInsertionStatus.Failed,
                message,
                null,
                string.Empty);
        }
    }
}
