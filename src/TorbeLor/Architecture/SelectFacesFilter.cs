using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;

namespace TorbeLor.Architecture
{
    /// <summary>
    /// Lets the user pick only the given elements, and faces on them.
    /// </summary>
    public class SelectFacesFilter : ISelectionFilter
    {
        private readonly HashSet<ElementId> ids;

        public SelectFacesFilter(IEnumerable<ElementId> validIds)
        {
            ids = new HashSet<ElementId>(validIds);
        }

        public bool AllowElement(Element elem) => ids.Contains(elem.Id);

        public bool AllowReference(Reference reference, XYZ position) => ids.Contains(reference.ElementId);
    }
}
