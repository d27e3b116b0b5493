using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrivoVex.Minor.Models
{
    /// <summary>
    /// Копирование значений из одного параметра в другой у всех элементов категории.
    /// </summary>
    public class TransferValue_Model
    {
        private readonly Document _document;

        public TransferValue_Model(Document document, UIDocument uidocument, UIApplication uiapplication)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>
        /// Model categories that have at least one element in the document, sorted by name.
        /// </summary>
        public List<Category> GetAvailableCategories()
        {
            return GetInstances()
                .Select(element => element.Category)
                .Where(category => category != null && category.CategoryType == CategoryType.Model)
                .GroupBy(category => category.Id)
                .Select(group => group.First())
                .OrderBy(category => category.Name)
                .ToList();
        }

        /// <summary>
        /// Parameters of the category's elements, one per name (the first element holding it
        /// gives it). Sources are all parameters with a storage type; targets are the writable ones.
        /// </summary>
        public (List<Parameter> sourceParameters, List<Parameter> writableTargetParameters) GetParametersForCategory(Category category)
        {
            Dictionary<string, Parameter> byName = new Dictionary<string, Parameter>();
            foreach (Element element in GetInstances(category))
            {
                foreach (Parameter parameter in element.Parameters)
                {
                    string? name = parameter.Definition?.Name;
                    if (string.IsNullOrEmpty(name) || parameter.StorageType == StorageType.None || byName.ContainsKey(name))
                        continue;

                    byName[name] = parameter;
                }
            }

            List<Parameter> sources = byName.Values.OrderBy(p => p.Definition.Name).ToList();
            List<Parameter> targets = sources.Where(p => !p.IsReadOnly).ToList();
            return (sources, targets);
        }

        /// <summary>
        /// Copies the source's value into the target on every element of the category, in one
        /// transaction. Elements lacking either parameter, with a read-only target or an empty
        /// source are skipped. Returns how many elements got the value.
        /// </summary>
        public int CopyParameterValues(Category category, Parameter source, Parameter target)
        {
            string sourceName = source.Definition.Name;
            string targetName = target.Definition.Name;
            int updated = 0;

            using (Transaction tx = new Transaction(_document, "Перенос значений параметров"))
            {
                tx.Start();
                foreach (Element element in GetInstances(category))
                {
                    Parameter from = element.LookupParameter(sourceName);
                    Parameter to = element.LookupParameter(targetName);
                    if (from == null || to == null || to.IsReadOnly || !from.HasValue)
                        continue;

                    if (TrySetValue(from, to))
                        updated++;
                }
                tx.Commit();
            }

            return updated;
        }

        /// <summary>
        /// Same-type values go as they are; numbers go to text as the host shows them.
        /// </summary>
        private static bool TrySetValue(Parameter from, Parameter to)
        {
            switch (to.StorageType)
            {
                case StorageType.String:
                    string text = from.StorageType switch
                    {
                        StorageType.String => from.AsString() ?? string.Empty,
                        StorageType.Integer => from.AsValueString() ?? from.AsInteger().ToString(CultureInfo.InvariantCulture),
                        StorageType.Double => from.AsValueString() ?? from.AsDouble().ToString(CultureInfo.InvariantCulture),
                        _ => null
                    };
                    return text != null && to.Set(text);
                case StorageType.Integer:
                    return from.StorageType == StorageType.Integer && to.Set(from.AsInteger());
                case StorageType.Double:
                    return from.StorageType == StorageType.Double && to.Set(from.AsDouble());
                case StorageType.ElementId:
                    return from.StorageType == StorageType.ElementId && to.Set(from.AsElementId());
                default:
                    return false;
            }
        }

        private IEnumerable<Element> GetInstances(Category? category = null)
        {
            FilteredElementCollector collector = new FilteredElementCollector(_document);
            if (category != null)
                collector = collector.OfCategoryId(category.Id);

            return collector.WhereElementIsNotElementType().ToElements();
        }
    }
}
