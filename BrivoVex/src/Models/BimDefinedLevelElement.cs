using System;

using EvleTra;

namespace BrivoVex.Models
{
    /// <summary>
    /// Расширение типа BimDefinedElement * с отметкой, которая учита в свойствах элемента внутри Revit *
    /// </summary>
    public class BimDefinedLevelElement : BimDefinedElement
    {
        /// <summary>
        /// Leaves Elevation at zero and NameWithElevaion null.
        /// </summary>
        public BimDefinedLevelElement() { }
        public BimDefinedLevelElement(string uniqueId, string name, string levelUniqueId, double elevation) :
            base(uniqueId, name, levelUniqueId)
        {
            Elevation = elevation;
            // Elevation is in feet and is shown in millimetres, rounded to two decimals. For
            // example, 10 ft gives "<name> (3048)".
            NameWithElevaion = $"{name} ({Math.Round(MeasureUnit.FeetToMm(elevation), 2)})";
        }
        /// <summary>
        /// Отметка уровня
        /// </summary>
        public double Elevation { get; set; }

        /// <summary>
        /// Название уровня с его отметкой в скобках
        /// </summary>
        public string NameWithElevaion { get; set; }
    }
}
