/*
 * Bundles one instance of each data-access class behind its interface as public fields, so callers
 * reach every table through a single object. The DAL classes shown keep no connection between
 * calls; each method opens and disposes its own, so sharing one instance holds no database
 * resource open.
 */
using BrivoVex.DAL.Implementations;
using BrivoVex.DAL.Interfaces;

namespace BrivoVex.DAL {
    class DalServices {
        public ICableTrayDAL cableTrayDAL;
        public IConstructionTypeDAL constructionTypeDAL;
        public IPerforationTypeDAL perforationTypeDAL;
        public ICoatingTypeDAL coatingTypeDAL;
        public IManufacturerDAL manufacturerDAL;
        public IMarkTypeDAL markTypeDAL;
        public IMountingFamiliesDAL mountingFamilyDAL;
        public IFittingFamiliesDAL fittingFamilyDAL;
        public DalServices() {
            cableTrayDAL = new CableTrayDAL();
            constructionTypeDAL = new ConstructionTypeDAL();
            perforationTypeDAL = new PerforationTypeDAL();
            coatingTypeDAL = new CoatingTypeDAL();
            manufacturerDAL = new ManufacturerDAL();
            markTypeDAL = new MarkTypeDAL();
            mountingFamilyDAL = new MountingFamiliesDAL();
            fittingFamilyDAL = new FittingFamiliesDAL();
        }
    }
}
