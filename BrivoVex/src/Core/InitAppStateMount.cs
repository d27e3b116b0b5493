using Autodesk.Revit.DB;
using BrivoVex.Models;
using EvleTra.Utils.Filters;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Core
{
    /// <summary>
    /// Данный класс исключительно разворачивает состояние приложения после ОТКРЫТИЯ ТИПОРАЗМЕРА, а не после старта программы.
    /// </summary>
    internal class InitAppStateMount
    {
        internal Document RDoc { get; private set; }
        internal IEnumerable<BimDefinedLevelElement> Levels { get; private set; }
        internal IEnumerable<BimDefinedElement> Mounts { get; private set; }

        /// <summary>
        /// Both collections are built once here and do not follow later changes to the document.
        /// </summary>
        internal InitAppStateMount(Document doc, string mountContolName)
        {
            RDoc = doc;
            Levels = GetModelLevels();
            Mounts = GetMounts(mountContolName);
        }

        /// <summary>
        /// Получить модель уровней, используемых в проекте Revit.
        /// </summary>
        /// <returns>Коллекция моделей уровней BimDefinedLevelElement.</returns>
        private IEnumerable<BimDefinedLevelElement> GetModelLevels()
        {
            var levels = new FilterCollector(RDoc).GetElementsOnHost<Level>(typeof(Level));
            List<BimDefinedLevelElement> result = new List<BimDefinedLevelElement>();

            foreach (var l in levels)
            {
                // The UniqueId is passed in two places. CreateCableTrayOnModel later finds the
                // level in the document again by that UniqueId. Elevation is in Revit internal
                // units (feet), not millimetres.
                result.Add(new BimDefinedLevelElement(l.UniqueId, l.Name, l.UniqueId, l.Elevation));
            }

            return result;
        }

        /// <summary>
        /// Получить модель креплений, загруженных в проект Revit по имени семейства.
        /// </summary>
        /// <param name="mountContolName">Имя семейства для поиска креплений.</param>
        /// <returns>Коллекция моделей креплений BimDefinedElement.</returns>
        private IEnumerable<BimDefinedElement> GetMounts(string mountContolName)
        {
            var mounts = new FilterCollector(RDoc)
                                .GetElementsOnHost<Family>(typeof(Family))
                                .Where(el => el.Name.Contains(mountContolName));
            List<BimDefinedElement> result = new List<BimDefinedElement>();

            foreach (var l in mounts)
            {
                result.Add(new BimDefinedElement(l.UniqueId, l.Name, l.UniqueId));
            }

            return result;
        }
    }
}
