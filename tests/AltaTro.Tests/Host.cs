using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

// The stand-in's pick queue and the add-in's remembered paths are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AltaTro.Tests
{
    /// <summary>Does Revit's part in the tests: new documents, and commands run as ribbon buttons.</summary>
    static class Host
    {
        internal static Document NewProject() => new Application().NewProjectDocument(null);

        internal static Result Run(IExternalCommand command, Document doc, out string message)
        {
            message = "";
            return command.Execute(new ExternalCommandData(new UIApplication(doc)), ref message, new ElementSet());
        }

        /// <summary>A DirectShape of one mesh, as the import makes them.</summary>
        internal static DirectShape AddMeshShape(Document doc, ElementId materialId, params XYZ[][] triangles)
        {
            using (var tx = new Transaction(doc, "shape"))
            {
                tx.Start();
                var builder = new TessellatedShapeBuilder();
                builder.OpenConnectedFaceSet(false);
                foreach (var triangle in triangles)
                    builder.AddFace(new TessellatedFace(triangle, materialId));
                builder.CloseConnectedFaceSet();
                builder.Build();
                var category = new ElementId(BuiltInCategory.OST_GenericModel);
                var type = DirectShapeType.Create(doc, "shape", category);
                type.SetShape(builder.GetBuildResult().GetGeometricalObjects());
                var ds = DirectShape.CreateElementInstance(doc, type.Id, category, "shape", Transform.Identity);
                tx.Commit();
                return ds;
            }
        }
    }
}
