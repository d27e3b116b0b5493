using BrivoVex.DAL;
using BrivoVex.Models;
using BrivoVex.Settings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVex.Core
{
    /// <summary>
    /// Reads the local catalogue through DalServices and turns its rows into tray models with their
    /// lookup types resolved.
    /// </summary>
    internal class DbRequestsManager
    {
        /// <summary>
        /// Data Access Layer.
        /// </summary>
        private DalServices DAL;

        public DbRequestsManager()
        {
            DAL = new DalServices();
        }

        /// <summary>
        /// Получить сырые модели кабельных лотков из БД, предварительно получив их DTO и разобрав связанные таблицы.
        /// </summary>
        internal IEnumerable<CableTray> GetRawCableTraysBySizes(double width, double height)
        {
            var ctsDTO = DAL.cableTrayDAL.GetBySizes(width, height);
            return GetCableTrays(ctsDTO);
        }

        /// <summary>
        /// Получить сырые модели кабельных лотков из БД, предварительно получив их DTO и разобрав связанные таблицы.
        /// </summary>
        /// <returns>Коллекция кабельных лотков CableTray.</returns>
        internal IEnumerable<CableTray> GetRawCableTraysInfoAll()
        {
            var ctsDTO = DAL.cableTrayDAL.GetAll();
            return GetCableTrays(ctsDTO);
        }

        /// <summary>
        /// Получить кабельные лотки из БД, преобразовав их DTO в модели CableTray.
        /// </summary>
        /// <param name="ctsDTO">Коллекция DTO объектов кабельных лотков.</param>
        /// <returns>Коллекция моделей кабельных лотков CableTray.</returns>
        private IEnumerable<CableTray> GetCableTrays(IEnumerable<DTO.CableTrayDTO> ctsDTO)
        {
            // Each lookup table is read once per call, not once per tray.
            var dbConstractionTypes = DAL.constructionTypeDAL.GetAll();
            var dbCoatingTypes = DAL.coatingTypeDAL.GetAll();
            var dbPerforationTypes = DAL.perforationTypeDAL.GetAll();
            var dbManufacturers = DAL.manufacturerDAL.GetAll();
            var dbMarkTypes = DAL.markTypeDAL.GetAll();

            List<CableTray> result = new List<CableTray>();

            foreach (var ctDTO in ctsDTO)
            {
                // в случае, если значение IsUseOnBim меняли через БД.
                // Чаще всего при 1С выгрузке
                if (ctDTO.IsUseOnBim != 0)
                {
                    // Only rows with a non-zero IsUseOnBim reach this point. Single throws
                    // InvalidOperationException when a referenced id is missing or appears twice
                    // in its table, and this aborts the whole list.
                    var constType = dbConstractionTypes.Single(tp => tp.Id == ctDTO.ConstructionTypeId);
                    var coatingType = dbCoatingTypes.Single(tp => tp.Id == ctDTO.CoatingTypeId);
                    var perforationType = dbPerforationTypes.Single(tp => tp.Id == ctDTO.PerforationTypeId);
                    var manufacturer = dbManufacturers.Single(m => m.Id == ctDTO.ManufacturerId);
                    var markType = dbMarkTypes.Single(tp => tp.Id == ctDTO.MarkId);

                    var tempCableTray = new CableTray(ctDTO);
                    tempCableTray.ConstructionType = new TrayConstractionType(constType.Name);
                    tempCableTray.CoatingType = new TrayCoatingType(coatingType.ShortName, coatingType.Description);
                    tempCableTray.PerforationType = new TrayPerforationType(perforationType.Name);
                    tempCableTray.Manufacturer = new CableTrayManufacturer(manufacturer.Name, manufacturer.Suite);
                    tempCableTray.MarkName = markType.Name;
                    tempCableTray.SetComposeRevitName();
                    tempCableTray.SetComposeFullName();

                    result.Add(tempCableTray);
                }
            }

            return result;
        }

        /// <summary>
        /// Получить кабельные лотки из БД, преобразовав их DTO в модели CableTrayVM для дальнейшего отображения.
        /// </summary>
        internal IEnumerable<CableTrayVM> GetRawCableTraysInfoVM()
        {
            // Applies the same IsUseOnBim filter and lookups as GetCableTrays, but leaves out the
            // manufacturer and reads the favourite flag from the row.
            var ctsDTO = DAL.cableTrayDAL.GetAll();
            var dbConstractionTypes = DAL.constructionTypeDAL.GetAll();
            var dbCoatingTypes = DAL.coatingTypeDAL.GetAll();
            var dbPerforationTypes = DAL.perforationTypeDAL.GetAll();
            var dbMarkTypes = DAL.markTypeDAL.GetAll();
            
            List<CableTrayVM> result = new List<CableTrayVM>();

            foreach (var ctDTO in ctsDTO)
            {
                // в случае, если значение IsUseOnBim меняли через БД.
                // Чаще всего при 1С выгрузке
                if (ctDTO.IsUseOnBim != 0)
                {
                    // Same rule as above: a missing or duplicated lookup id throws.
                    var constType = dbConstractionTypes.Single(tp => tp.Id == ctDTO.ConstructionTypeId);
                    var coatingType = dbCoatingTypes.Single(tp => tp.Id == ctDTO.CoatingTypeId);
                    var perforationType = dbPerforationTypes.Single(tp => tp.Id == ctDTO.PerforationTypeId);
                    var markType = dbMarkTypes.Single(tp => tp.Id == ctDTO.MarkId);

                    var tempCableTray = new CableTrayVM(ctDTO);
                    // Only a stored 1 counts as favourite. Any other value reads as not favourite.
                    tempCableTray.IsFavoriteType = ctDTO.IsFavorite == 1 ? true : false;
                    tempCableTray.ConstructionType = new TrayConstractionType(constType.Name);
                    tempCableTray.CoatingType = new TrayCoatingType(coatingType.ShortName, coatingType.Description);
                    tempCableTray.PerforationType = new TrayPerforationType(perforationType.Name);
                    tempCableTray.MarkName = markType.Name;
                    tempCableTray.SetComposeRevitName();
                    tempCableTray.SetComposeFullName();

                    result.Add(tempCableTray);
                }
            }

            return result;
        }

        /// <summary>
        /// Сохранить пользовательское состояние коллекции CableTrayVM в базу данных.
        /// </summary>
        /// <param name="objs">Коллекция объектов для сохранения.</param>
        internal void SaveUserStateToDB(IEnumerable<object> objs)
        {
            // The cast throws InvalidCastException unless objs is actually a sequence of
            // CableTrayVM.
            var cableTrayVMs = (IEnumerable<CableTrayVM>)objs;
            // ids and fieldValues come from the same sequence in the same order, so each value
            // pairs with the id at the same index. The sequence is enumerated twice.
            var ids = cableTrayVMs.Select(item => item.Id).ToList();
            // Stores the favourite flag as 1 or 0, boxed to object for the batch update.
            var fieldValues = cableTrayVMs.Select(item => item.IsFavoriteType ? 1 : 0 as object).ToList();
            DAL.cableTrayDAL.UpdateFieldBatch(ids, StaticAppSettings.FIELD_FOR_UPDATE, fieldValues);
        }

        internal IEnumerable<TrayConstractionType> GetConstructionTypes()
        {
            // The table is read now, but the Select runs lazily each time the result is
            // enumerated.
            return DAL.constructionTypeDAL.GetAll().Select(tp => new TrayConstractionType(tp.Name));
        }

        internal IEnumerable<TrayPerforationType> GetPerforationTypes()
        {
            return DAL.perforationTypeDAL.GetAll().Select(tp => new TrayPerforationType(tp.Name));
        }

        internal IEnumerable<TrayCoatingType> GetCoatingTypes()
        {
            return DAL.coatingTypeDAL.GetAll().Select(tp => new TrayCoatingType(tp.ShortName, tp.Description));
        }
    }
}
