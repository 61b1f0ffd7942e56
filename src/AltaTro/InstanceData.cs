/*
 * Plain holder for one instance's Revit location point, height and width.
 */
using Autodesk.Revit.DB;

namespace AltaTro {
    public class InstanceData {
       public XYZ Location;
       public double Height;
       public double Width;
    }
}
