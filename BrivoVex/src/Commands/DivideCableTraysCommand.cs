/*
 * Splits each picked cable tray that is longer than the nominal length written in its type name
 * into a chain of pieces of that length, joined by union fittings. ExecuteCore skips trays without
 * the prefix, trays with no length in the name, trays not longer than that length, and trays with
 * a cap or a partition. For each remaining tray it runs DivideCableTray, ConnectNewCableTrays,
 * SetParametersToNewTrays and DeleteOldCableTray in that order, each committing its own
 * transaction. The middle two read the original tray, so it is deleted last. Skipped trays are
 * summarised in one warning at the end.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

using BrivoVex.Infrastructure;
using BrivoVex.Infrastructure.Filters;
using BrivoVex.Settings;

using EvleTra;
using EvleTra.Utils.Filters;
using EvleTra.ParametrUtils;
using EvleTra.Telemetry;

using QuaneDex.Notifications;
using QuaneDex.Notifications.Enums;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrivoVex.Commands
{
    /// <summary>
    /// Manual transaction mode leaves every change to the transactions this class opens itself, one
    /// per step for each tray.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    internal class DivideCableTraysCommand : TelemetryExternalCommandBase
    {
        protected override Result ExecuteCore(ExternalCommandData commandData, ref string message, ElementSet elements)
        {

            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document rDoc = uiDoc.Document;

            RDocHelper docHelper = new RDocHelper(rDoc);

            // Checked before any pick; on true the command returns Failed without asking for a
            // selection.
            if (docHelper.IsOnFamilyStateErr())
            {
                return Result.Failed;
            }

            Selection uiSelection = uiDoc.Selection;
            IList<Reference> cableTrayReferences;

            ISelectionFilter cableTrayTypeBimFilter = new CableTrayTypeBimFilter();
            //Выбераем трассы
            try
            {
                cableTrayReferences = uiSelection.PickObjects(ObjectType.Element, cableTrayTypeBimFilter, "Выберите лотки для разделения.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }

            if (cableTrayReferences == null)
            {
                NotificationManager.Show("Разделение лотков", "Лотки не выбраны.", NotificationType.Warning);
                return Result.Cancelled;
            }

            //Список, хронящий вспомогательные элементы: крышки, отводы, перегородки и т.д. Все элементы системы, которые присоединяются к лоткам.
            List<Element> cableTrayUtilityElements = new FilterCollector(rDoc)
                .GetElementsOnHost(BuiltInCategory.OST_SpecialityEquipment, false).ToList();

            // These three lists only feed the final report; trays that are already short enough
            // are skipped without being recorded.
            List<CableTray> ctWithNoFixedLength = new List<CableTray>();
            List<CableTray> ctIsHaveCap = new List<CableTray>();
            List<CableTray> ctIsHavePartition = new List<CableTray>();

            // One try covers the whole loop. An exception on any tray stops the loop, and trays
            // handled before it stay divided because their transactions were already committed.
            try
            {
                foreach (Reference reference in cableTrayReferences)
                {
                    // The direct cast throws for any non-tray element, and the catch below turns
                    // that into Failed.
                    CableTray cableTray = (CableTray)rDoc.GetElement(reference.ElementId);
                    string cableTrayName = cableTray.Name;
                    // Trays without the prefix in their name are neither divided nor reported.
                    if (cableTrayName.Contains(StaticAppSettings.SYNONIX_PREFICS))
                    {
                        if (!isCableTrayNameHaveFixLength(cableTrayName))
                        {
                            ctWithNoFixedLength.Add(cableTray);
                            continue;
                        }

                        // Curve.Length is in Revit's internal feet, so the millimetre value from
                        // the name is converted before comparing.
                        double currentLength = (cableTray.Location as LocationCurve).Curve.Length;
                        double nominalLength = GetNominalLength(cableTray.Name);
                        nominalLength = MeasureUnit.MmToFeet(nominalLength);
                        //если длинна текущего лотка не превышает заданное
                        if (Math.Round(currentLength, 2) <= Math.Round(nominalLength, 2))
                        {
                            // Both lengths are rounded to two decimals of a foot, so a tiny
                            // overshoot does not trigger division. For example, 3000 mm is about
                            // 9.8425 ft, and a tray of 9.843 ft also rounds to 9.84, so it is left
                            // whole.
                            continue;
                        }

                        //если лоток имеет крышку, он не подлежит разделению
                        if (isCableTrayHaveCap(rDoc, cableTray, cableTrayUtilityElements))
                        {
                            // The cap check comes first, so a tray with both a cap and a partition
                            // is reported only under caps.
                            ctIsHaveCap.Add(cableTray);
                            continue;
                        }

                        //если лоток  имеет перегородку, он не подлежит разделению
                        if (isCableTrayHavePartition(rDoc, cableTray, cableTrayUtilityElements))
                        {
                            ctIsHavePartition.Add(cableTray);
                            continue;
                        }

                        // The pieces are connected and given parameters while the original tray
                        // and its connectors still exist, and only then is the original deleted.
                        // If a later step throws, pieces already committed remain beside the
                        // original.
                        List<CableTray> allNewCableTrays = DivideCableTray(rDoc, cableTray);
                        ConnectNewCableTrays(rDoc, cableTray, allNewCableTrays);
                        SetParametersToNewTrays(rDoc, cableTray, allNewCableTrays);
                        DeleteOldCableTray(rDoc, cableTray);
                    }
                }

                // Reached only after every picked tray is handled. It reports skipped trays only,
                // so a run where everything divides shows no message.
                ShowReportInfo(ctWithNoFixedLength, ctIsHaveCap, ctIsHavePartition);

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                NotificationManager.Show("Разделение лотков", ex.Message, NotificationType.Error);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Есть ли в имени семейства номинальная длинна для трассы
        /// </summary>
        /// <param name="ctName">имя семейства</param>
        private bool isCableTrayNameHaveFixLength(string ctName)
        {
            // The text after the first LENGTH_DIVIDER must contain STANDART_DIVIDER, and the part
            // before the first STANDART_DIVIDER must parse as a positive number. For example, a
            // tail of 3000 followed by STANDART_DIVIDER passes, while a zero or non-numeric value
            // fails.
            int lenDividerIndex = ctName.IndexOf(StaticAppSettings.LENGTH_DIVIDER);
            if (lenDividerIndex == -1)//если нет символа, после которого идёт номинальная длинна
            {
                return false;
            }
            else
            {
                // At least two characters must follow the divider's position; a name ending with
                // the divider or one character after it fails here.
                if (lenDividerIndex + 2 >= ctName.Length)
                {
                    return false;
                }

                // Takes everything from one character past the divider to the end of the name.
                string ctLenghtStr = ctName.Substring(lenDividerIndex + 1, ctName.Length - lenDividerIndex - 1);
                //если в текущем имени семейства трассы есть знак

                if (!ctLenghtStr.Contains(StaticAppSettings.STANDART_DIVIDER))
                {
                    return false;
                }

                double len;
                // double.TryParse uses the current culture, so which decimal separator is accepted
                // depends on system settings.
                if (!double.TryParse(ctLenghtStr.Split(StaticAppSettings.STANDART_DIVIDER)[0], out len))
                {
                    return false;
                }

                if (len <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Есть ли присоединенный к данному лотку элемент "Крышка"
        /// </summary>
        /// <param name="cableTray">лоток для проверки</param>
        /// <param name="utilTraceElements">элементы для проверок</param>
        internal static bool isCableTrayHaveCap(Document rDoc, CableTray cableTray, List<Element> utilTraceElements)
        {
            // True as soon as the helper finds at least one cap among the supplied elements
            // connected to this tray.
            return Models.CableTray.GetConnectedElementsByName(rDoc, cableTray, utilTraceElements, StaticAppSettings.CABLE_TRAY_CAP_NAME).Count > 0;
        }

        /// <summary>
        /// Есть ли присоединенный к данному лотку элемент "Перегородка"
        /// </summary>
        /// <param name="cableTray">лоток для проверки</param>
        /// <param name="utilTraceElements">элементы для проверок</param>
        internal static bool isCableTrayHavePartition(Document rDoc, CableTray cableTray, List<Element> utilTraceElements)
        {
            // Same test as for caps, with the partition family name.
            return Models.CableTray.GetConnectedElementsByName(rDoc, cableTray, utilTraceElements, StaticAppSettings.CABLE_TRAY_PARTITION_NAME).Count > 0;
        }

        private double GetNominalLength(string ctName)
        {
            // Captures the shortest text between the leftmost LENGTH_DIVIDER and the following
            // STANDART_DIVIDER. double.Parse throws on unparsable text, but this is reached only
            // for names already accepted by isCableTrayNameHaveFixLength. The result is in
            // millimetres.
            Regex regex = new Regex($@"{StaticAppSettings.LENGTH_DIVIDER}(.*?){StaticAppSettings.STANDART_DIVIDER}");
            return double.Parse(regex.Match(ctName).Groups[1].Value);
        }

        private Connector TryFindExtremeConnector(List<Connector> connectors, Curve cableCurve, bool isStartConnSearch)
        {
            // Takes the original tray's connector at the chosen end of its curve and returns the
            // first connector joined to it that is owned by a family instance, such as a fitting.
            // Null means nothing of that kind is attached, and that end is then left unconnected.
            XYZ ptForCheck = isStartConnSearch ? cableCurve.GetEndPoint(0) : cableCurve.GetEndPoint(1);

            Connector extConn = null;
            foreach (Connector cn in connectors)
            {
                if (cn.Origin.IsAlmostEqualTo(ptForCheck))
                {
                    // AllRefs lists the connectors joined to this one; only the first owned by a
                    // FamilyInstance is kept.
                    foreach (Connector conn in cn.AllRefs)
                    {
                        if (conn.Owner is FamilyInstance)
                        {
                            extConn = conn;
                            break;
                        }
                    }
                    if (extConn != null)
                        break;
                }
            }

            return extConn;
        }

        /// <summary>
        /// Пытаемся получить необходимый коннектор - начальный или конечный, опираясь на геометрию трассы
        /// </summary>
        /// <param name="cableTray"></param>
        /// <param name="isStartConnSearch"></param>
        /// <returns></returns>
        private Connector GetExtremeConnector(CableTray cableTray, bool isStartConnSearch)
        {
            Curve curve = (cableTray.Location as LocationCurve).Curve;

            XYZ ptForCheck = isStartConnSearch ? curve.GetEndPoint(0) : curve.GetEndPoint(1);

            List<Connector> connectors = cableTray.ConnectorManager.Connectors.Cast<Connector>().ToList();

            // Unlike the search above, this expects a connector at the endpoint. First throws when
            // none lies within the default IsAlmostEqualTo tolerance, and that exception ends the
            // command as Failed.
            return connectors
                .Where(cn =>
                {
                    return cn.Origin.IsAlmostEqualTo(ptForCheck);
                })
                .First();
        }

        /// <summary>
        /// Метод разделения отдельного лотка, возвращает список оставшихся кусков лотков для дальнейшей работы.
        /// </summary>
        /// <param name="cableTray">Лоток для разделения</param>
        private List<CableTray> DivideCableTray(Document rDoc, CableTray cableTray)
        {
            List<CableTray> theNewCableTrays = new List<CableTray>();

            Curve curve = (cableTray.Location as LocationCurve).Curve;

            double lenCurrent = curve.Length;
            //учитываем номинальную длину на панели перед разделением
            double lenNominal = GetNominalLength(cableTray.Name);
            lenNominal = MeasureUnit.MmToFeet(lenNominal);

            //если текущая длина меньше или равна разделяемой, то пропускаем и возвращаем пустой список
            if (lenNominal >= lenCurrent)
            {
                // Compared in feet without rounding, unlike the check in ExecuteCore.
                return theNewCableTrays;
            }

            //считаем количество кусков на которое порежется лоток, округляем в большую сторону на случай, если лоток порежется не на целое число кусков
            int quantOfCuts = (int)Math.Ceiling(lenCurrent / lenNominal);

            //разделяем лоток
            using (Transaction subTrans = new Transaction(rDoc, "Разделение лотка"))
            {
                subTrans.Start();

                //параметры кривой
                double curveEndParameter0 = curve.GetEndParameter(0);
                // Turns the nominal length into a step in curve-parameter space by scaling the
                // parameter range by nominal over current length. On a line whose parameter equals
                // distance, the step equals the nominal length.
                double lenPerCut = (curve.GetEndParameter(1) - curveEndParameter0) * lenNominal / lenCurrent;

                XYZ startPtCurve = curve.GetEndPoint(0);

                for (int i = 0; i < quantOfCuts; i++)
                {
                    XYZ endPtCurve;
                    if (i < quantOfCuts - 1)
                    {
                        // Inner cut points use raw, non-normalised parameters counted from the
                        // start of the curve.
                        endPtCurve = curve.Evaluate(curveEndParameter0 + lenPerCut * (i + 1), false);
                    }
                    else
                    {
                        // The last piece ends exactly at the curve's end point, so rounding in the
                        // step cannot leave a gap or an overshoot.
                        endPtCurve = curve.GetEndPoint(1);
                    }

                    // This skips a last piece too short for a line, which can appear when the
                    // length ratio lands just above a whole number.
                    if (!startPtCurve.IsAlmostEqualTo(endPtCurve, rDoc.Application.ShortCurveTolerance))
                    {
                        try
                        {
                            //копируем, чтобы учитывать его размер
                            ElementId ctId = ElementTransformUtils.CopyElement(rDoc, cableTray.Id, XYZ.Zero).First();
                            CableTray ctTemp = rDoc.GetElement(ctId) as CableTray;
                            // A copy that is not a tray or has no location curve is not added, yet
                            // the next piece still starts from this piece's end.
                            if (ctTemp != null)
                            {
                                LocationCurve locationCurve = ctTemp.Location as LocationCurve;
                                if (locationCurve != null)
                                {
                                    //Перемещаем и подсоединяем копию
                                    locationCurve.Curve = Line.CreateBound(startPtCurve, endPtCurve);
                                    //добавляем для возврата в основной метод
                                    theNewCableTrays.Add(ctTemp);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A piece that cannot be made (no such size, say) ends the division: the
                            // transaction is rolled back, the original tray stays and the error is shown.
                            throw;
                        }
                        // Advanced only when a piece was attempted; a piece skipped as too short
                        // leaves the next one starting from the same point.
                        startPtCurve = endPtCurve;
                    }
                }
                subTrans.Commit();
            }
            // Pieces are returned in order from the curve's start to its end, which
            // ConnectNewCableTrays relies on to pair neighbours.
            return theNewCableTrays;
        }

        private void ConnectNewCableTrays(Document rDoc, CableTray cableTray, List<CableTray> cableTraysNew)
        {
            if (cableTraysNew.Count == 0)
            {
                return;
            }

            Curve curve = (cableTray.Location as LocationCurve).Curve;

            List<Connector> connectors = cableTray.ConnectorManager.Connectors.Cast<Connector>().ToList();
            // The original tray's end fittings are found before anything changes, because the
            // first and last pieces are attached to them below.
            Connector ctExtremeConnector1 = TryFindExtremeConnector(connectors, curve, true);
            Connector ctExtremeConnector2 = TryFindExtremeConnector(connectors, curve, false);

            List<Connector> loadedCtExtremeConnectors = new List<Connector>();

            foreach (CableTray newCt in cableTraysNew)
            {
                Connector extremeConnector1 = GetExtremeConnector(newCt, true);
                Connector extremeConnector2 = GetExtremeConnector(newCt, false);
                // The list holds the start and then the end connector of each piece: s0, e0, s1,
                // e1, and so on.
                loadedCtExtremeConnectors.Add(extremeConnector1);
                loadedCtExtremeConnectors.Add(extremeConnector2);
            }

            using (Transaction subTrans = new Transaction(rDoc, "Соединение  лотков."))
            {
                subTrans.Start();
                // For n pieces there are 2n connectors and n - 1 joints. Joint i unites the end of
                // piece i (index 1 + 2i) with the start of piece i + 1 (index 2 + 2i). With 3
                // pieces, k = 2, uniting indexes 1 and 2, then 3 and 4.
                int k = (loadedCtExtremeConnectors.Count - 2) / 2;
                for (int i = 0; i < k; i++)
                {
                    rDoc.Create.NewUnionFitting(loadedCtExtremeConnectors[1 + 2 * i], loadedCtExtremeConnectors[2 + 2 * i]);
                }

                if (ctExtremeConnector1 != null)
                {
                    // The fitting at the original start is joined to the first piece's start
                    // connector, and the one at the original end to the last piece's end, so the
                    // chain takes the old tray's place in the run.
                    ctExtremeConnector1.ConnectTo(loadedCtExtremeConnectors.First());
                }

                if (ctExtremeConnector2 != null)
                {
                    ctExtremeConnector2.ConnectTo(loadedCtExtremeConnectors.Last());
                }

                subTrans.Commit();
            }
        }

        /// <summary>
        /// В методе устанавливаем валидные параметры для всех новых трасс, дабы при вызове Undo команды не потерялась спецификация, если введут слишком много параметров для undo транзакции
        /// </summary>
        private void SetParametersToNewTrays(Document rDoc, CableTray cableTray, List<CableTray> cableTraysNew)
        {
            using (Transaction subTrans = new Transaction(rDoc, "Установка параметров"))
            {
                subTrans.Start();

                // Each of the eight named values is copied from the original to every piece within
                // one transaction; the original must still exist, so this runs before
                // DeleteOldCableTray.
                ParameterManager paramManager = new ParameterManager();
                foreach (CableTray newCt in cableTraysNew)
                {
                    //сразу заносим параметры для конве
                    paramManager.CopyParameterValue(cableTray, newCt, StaticAppSettings.SYNONIX_ARTICLE_PARAM);
                    paramManager.CopyParameterValue(cableTray, newCt, StaticAppSettings.SYNONIX_NAME_PARAM);
                    paramManager.CopyParameterValue(cableTray, newCt, StaticAppSettings.SYNONIX_VENDOR_PARAM);
                    paramManager.CopyParameterValue(cableTray, newCt, StaticAppSettings.SYNONIX_LEVEL_PARAM);
                    paramManager.CopyParameterValue(cableTray, newCt, StaticAppSettings.SYNONIX_MASS_PARAM);
                    paramManager.CopyParameterValue(cableTray, newCt, StaticAppSettings.ADSK_NOTE_PARAM);
                    paramManager.CopyParameterValue(cableTray, newCt, StaticAppSettings.CABLE_TRAY_PARAM_CAP_NAME);
                    paramManager.CopyParameterValue(cableTray, newCt, StaticAppSettings.CABLE_TRAY_PARAM_PARTITION_NAME);
                }

                subTrans.Commit();
            }

        }

        private void DeleteOldCableTray(Document rDoc, CableTray cableTray)
        {
            // Runs in its own transaction after the pieces have been created, connected and filled
            // with parameters.
            using (Transaction subTrans = new Transaction(rDoc, "Удаление изначального лотка"))
            {
                subTrans.Start();

                //удаляем изначальный лоток
                rDoc.Delete(cableTray.Id);

                subTrans.Commit();
            }
        }

        private void ShowReportInfo(List<CableTray> ctWithNoFixedLength, List<CableTray> ctIsHaveCap, List<CableTray> ctIsHavePartition)
        {
            if (ctWithNoFixedLength.Count == 0 && ctIsHaveCap.Count == 0 && ctIsHavePartition.Count == 0)
            {
                // With no skipped trays, no message is shown at all.
                return;
            }

            // For example, 2 trays without a length and 1 with a cap give a total of 3, followed
            // by two reason lines; reasons with a zero count are left out.
            int finAmmount = ctWithNoFixedLength.Count + ctIsHaveCap.Count + ctIsHavePartition.Count;

            StringBuilder sb = new StringBuilder();
            sb.Append($"{finAmmount.ToString()} - шт. не разделены по причинам: {Environment.NewLine}");

            if (ctWithNoFixedLength.Count > 0)
            {
                sb.Append($"{ctWithNoFixedLength.Count} - шт. 'нет длинны в имени семейства'.{Environment.NewLine}");
            }

            if (ctIsHaveCap.Count > 0)
            {
                sb.Append($"{ctIsHaveCap.Count} - шт. 'есть крышка'.{Environment.NewLine}");
            }

            if (ctIsHavePartition.Count > 0)
            {
                sb.Append($"{ctIsHavePartition.Count} - шт. 'есть перегородка'.{Environment.NewLine}");
            }

            // Trim removes the trailing newline left by the last appended line.
            NotificationManager.Show("Разделение лотков", sb.ToString().Trim(), NotificationType.Warning);
        }
    }
}
