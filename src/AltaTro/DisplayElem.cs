using Autodesk.Revit.DB;

namespace AltaTro {
    /// <summary>
    /// A material or category as the import window lists it: its name and its id.
    /// </summary>
    public class DisplayElem {
        public string Name { get; }
        public ElementId Id { get; }

        public DisplayElem(Element e) : this(e.Name, e.Id) { }

        public DisplayElem(string name, ElementId id) {
            Name = name;
            Id = id;
        }
    }
}
