/*
 * Wraps a Revit document with two checks: whether it is a family document, reporting that to the
 * user in a dialog, and whether an element exists for a given unique id.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

using System;

namespace BrivoVex.Infrastructure
{
    internal class RDocHelper
    {

        public RDocHelper(Document rDoc)
        {
            RDoc = rDoc;
        }

        public Document RDoc { get; }

        internal bool IsOnFamilyStateErr()
        {
            if (RDoc.IsFamilyDocument)
            {
                TaskDialog.Show("Error", "Плагин работает только в пространстве проекта." + Environment.NewLine +
                    "Переключитесь на проект. Команда завершена.");
                return true;
            }
            else return false;
        }

        internal bool IsElementOnDoc(string elementIdStr)
        {
            if (string.IsNullOrEmpty(elementIdStr))
                return false;

            // The string is resolved as an element unique id.
            return RDoc.GetElement(elementIdStr) != null;
        }
    }
}
