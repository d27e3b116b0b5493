/*
 * Reads and writes Revit element parameters by name without letting exceptions escape. Reading
 * tries the instance parameter and then the type parameter, returning the first non-blank text;
 * writing refuses missing or read-only parameters and reports success as a boolean.
 */
using Autodesk.Revit.DB;

using System;

namespace BrivoVex.Infrastructure.Utilities
{
    internal static class ElementParameterHelper
    {
        /// <summary>
        /// Безопасное получение строкового значения параметра (по имени):
        /// 1. Проверка в Instance элемента.
        /// 2. Проверка в Type элемента.
        /// 3. Обработка специфичных типов (Length, Numeric).
        /// </summary>
        public static string? GetParameterValue(Element? element, string paramName, Document document)
        {
            if (element == null || document == null)
                return null;

            try
            {
                // 1. Ищем во Instance
                var instanceParam = element.LookupParameter(paramName);
                if (instanceParam != null)
                {
                    // AsString gives text only for text parameters, so numeric and length values
                    // come from AsValueString, the display text with units.
                    string val = instanceParam.AsString();
                    // Если AsString вернул пустоту, пробуем вытащить через AsValueString 
                    // (важно для Length и длинных текстов)
                    if (string.IsNullOrWhiteSpace(val))
                        val = instanceParam.AsValueString();

                    // A blank instance value falls through to the type lookup, so the type value
                    // is used when the instance is empty.
                    if (!string.IsNullOrWhiteSpace(val))
                        return val.Trim();
                }

                // 2. Ищем в Type
                var typeId = element.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    var elementType = document.GetElement(typeId);
                    if (elementType != null)
                    {
                        var typeParam = elementType.LookupParameter(paramName);
                        if (typeParam != null)
                        {
                            string val = typeParam.AsString();
                            if (string.IsNullOrWhiteSpace(val))
                                val = typeParam.AsValueString();

                            if (!string.IsNullOrWhiteSpace(val))
                                return val.Trim();
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when neither parameter has text or any Revit call throws.
            return null;
        }

        /// <summary>
        /// Безопасная установка значения параметра различного типа.
        /// </summary>
        public static bool TrySetParameterValue<T>(Element? element, string paramName, T value)
        {
            if (element == null || string.IsNullOrWhiteSpace(paramName))
                return false;

            var param = element.LookupParameter(paramName);
            // Read-only parameters are rejected before any Set is attempted.
            if (param == null || param.IsReadOnly)
                return false;

            try
            {
                // Поддержка ElementId напрямую
                if (value is ElementId id)
                {
                    param.Set(id);
                    return true;
                }

                // Other values are dispatched at runtime to the Set overload matching their type,
                // such as int, double or string; a type with no matching overload throws and ends
                // in false.
                dynamic dynValue = value;
                param.Set(dynValue);
                return true;
            }
            catch
            {
            }
            return false;
        }
    }
}
