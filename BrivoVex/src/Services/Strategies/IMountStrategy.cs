using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CableTray = Autodesk.Revit.DB.Electrical.CableTray;
using BrivoVex.DTO;
using BrivoVex.Models;

namespace BrivoVex.Services.Strategies
{
    /// <summary>
    /// With no access modifier the interface is internal. Its members are public by default, so
    /// strategies may implement them implicitly.
    /// </summary>
    interface IMountStrategy
    {
        string MountSearchName { get; }
        string FamilyFileName { get; }
        /// <summary>
        /// A property, so it cannot depend on the selected tray or the mount parameters.
        /// </summary>
        bool OnlyVertical { get; }

        /// <summary>
        /// Готовит все данные для создания одного крепления
        /// </summary>
        MountCreationConfig CreateConfig(MountOnRvtModel mountParams, CableTray tray);

        /// <summary>
        /// Проверка выбранного лотка пока не будет добавлена проверка
        /// Проверка заложена для возможной необходимости проверок лотов 
        /// Например проверка вертикального отвода необходимости перпендикулярности оси 
        /// </summary>
        bool IsTrayValid(CableTray tray, MountOnRvtModel mountParams, out string errorMessage);

        /// <summary>
        /// Первичный метод опроделения id для поиска
        /// потенциально необходимых ElementId как ранее установленных
        /// Вариантов установки одного крепления несколько, но в тоже время мы ищем
        /// только те ElementId, которые необходимы для выбранного варианта установки
        /// </summary>
        string[] GetPrevStateIds(MountOnRvtModel mountParams);
    }
}
