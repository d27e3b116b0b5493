/*
 * Wraps edits to a single document in named transactions: writing 1 or 0 to named parameters on a
 * set of elements, and deleting elements by id. Each method starts and commits its own
 * transaction, so it cannot be called while another transaction is open on the same document.
 * Parameters are found by name, and any that are missing or read-only are skipped without an
 * error.
 */
using Autodesk.Revit.DB;
using Dapper;
using System.Collections.Generic;

namespace BrivoVex.Core
{
    internal class TrsManager
    {
        private Document rDoc { get; set; }

        public TrsManager(Document document) 
        {
            rDoc = document;
        }

        /// <summary>
        /// Сеттинг Bool-параметров элементов в транзакции.
        /// </summary>
        internal void SetBoolParamersTrs<T>(IEnumerable<T> elements, IEnumerable<string> paramNames, string trsName) where T : Element
        {
            using (Transaction trs = new Transaction(rDoc, trsName))
            {
                trs.Start();

                foreach (T el in elements)
                {
                    foreach (string paramName in paramNames)
                    {
                        // LookupParameter returns the first parameter with this name, or null when
                        // there is none.
                        var p = el.LookupParameter(paramName);
                        if (p != null)
                            if (!p.IsReadOnly)
                                p.Set(1);
                    }
                }

                trs.Commit();
            }
        }

        /// <summary>
        /// Сброс Bool-параметров элементов в транзакции.
        /// </summary>
        internal void ResetBoolParamersTrs<T>(IEnumerable<T> elements, IEnumerable<string> paramNames, string trsName) where T : Element
        {
            using (Transaction trs = new Transaction(rDoc, trsName))
            {
                trs.Start();

                foreach (T el in elements)
                {
                    foreach (string paramName in paramNames)
                    {
                        // Writing 0 clears the yes/no value that SetBoolParamersTrs sets to 1.
                        var p = el.LookupParameter(paramName);
                        if (p != null)
                            if (!p.IsReadOnly)
                                p.Set(0);
                    }
                }

                trs.Commit();
            }
        }

        /// <summary>
        /// Удаление элементов в памяти из модели в транзакции обернутую в using.
        /// </summary>
        internal void RemoveElementsTrs(ICollection<ElementId> elements, string trsName)
        {
            using (Transaction trs = new Transaction(rDoc, trsName))
            {
                trs.Start();
                // Revit also deletes elements that depend on the given ones.
                rDoc.Delete(elements);
                trs.Commit();
            }
        }
    }
}
