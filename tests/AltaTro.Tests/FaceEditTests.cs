/*
 * Exercises the face-editing commands through Host.Run. Queued picks in Selection.QueuedPicks
 * answer each selection prompt in order. EditCommand must turn a mesh DirectShape into one
 * single-face solid per triangle, and DeleteFacesCommand removes the solid whose face is picked.
 * The file also checks that the commands are cancelled without a project or a pick, that a thrown
 * exception is logged between Started and Finished, and that the paint window's material name
 * filter works.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Xunit;

namespace AltaTro.Tests
{
    public class FaceEditTests
    {
        /// <summary>
        /// The two triangles split the unit square along its diagonal, giving two faces.
        /// </summary>
        static readonly XYZ[] LowerRight = { new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(1, 1, 0) };
        static readonly XYZ[] UpperLeft = { new XYZ(0, 0, 0), new XYZ(1, 1, 0), new XYZ(0, 1, 0) };

        /// <summary>
        /// The shape's geometry is one instance; its instance geometry holds the mesh or solids.
        /// </summary>
        static List<GeometryObject> Shape(DirectShape ds) =>
            ((GeometryInstance)ds.get_Geometry(new Options()).Single()).GetInstanceGeometry().ToList();

        [Fact]
        public void EditMakesOneFaceSolidsAndDeleteFacesRemovesThePickedOne()
        {
            var doc = Host.NewProject();
            var material = new FilteredElementCollector(doc).OfClass(typeof(Material)).First().Id;
            var ds = Host.AddMeshShape(doc, material, LowerRight, UpperLeft);
            Selection.QueuedPicks.Enqueue(new[] { new Reference(ds) });

            Assert.Equal(Result.Succeeded, Host.Run(new EditCommand(), doc, out _));
            var solids = Shape(ds).Cast<Solid>().ToList();
            Assert.Equal(2, solids.Count);
            Assert.All(solids, s => Assert.Equal(1, s.Faces.Size));
            // Each one-face solid keeps the material of the triangle it came from.
            Assert.All(solids, s => Assert.Equal(material, s.Faces[0].MaterialElementId));

            var kept = solids[1];
            Selection.QueuedPicks.Enqueue(new[] { new Reference(ds) });
            // The first pick selects the shape and the second selects the face; here that face
            // belongs to solids[0], so solids[1] must survive.
            Selection.QueuedPicks.Enqueue(new[] { new Reference(ds, solids[0].Faces[0]) });
            Assert.Equal(Result.Succeeded, Host.Run(new DeleteFacesCommand(), doc, out _));
            // Same, not Equal: the remaining solid is the very object read before the delete.
            Assert.Same(kept, Shape(ds).Single());
        }

        [Fact]
        public void CommandsAreCancelledInAFamilyDocumentOrWithoutPicks()
        {
            var family = new Autodesk.Revit.ApplicationServices.Application().NewFamilyDocument(null);
            Assert.Equal(Result.Cancelled, Host.Run(new EditCommand(), family, out var message));
            Assert.Equal("Please use a project document", message);

            var doc = Host.NewProject();
            var ds = Host.AddMeshShape(doc, ElementId.InvalidElementId, LowerRight);
            // With no queued pick the selection yields nothing, so the command cancels and the
            // shape is left as a mesh.
            Selection.QueuedPicks.Clear();
            Assert.Equal(Result.Cancelled, Host.Run(new EditCommand(), doc, out _));
            Assert.IsType<Mesh>(Shape(ds).Single());
        }

        [Fact]
        public void AFailingCommandIsLoggedBetweenItsStartAndFinish()
        {
            var log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                ".caltetra-log", "Revit", DateTime.Now.ToString("yyyyMMdd") + ".log");
            // The daily log may already hold lines from other runs, so only the lines after this
            // count are examined.
            var before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;

            // A null document makes the command throw NullReferenceException. The command reports
            // Failed and logs three lines: Started, the exception, then Finished.
            Assert.Equal(Result.Failed, Host.Run(new DeleteFacesCommand(), null, out _));

            var lines = File.ReadAllLines(log).Skip(before).ToList();
            Assert.Equal(3, lines.Count);
            Assert.EndsWith("|Cmd: AltaTro.DeleteFacesCommand|Started", lines[0]);
            Assert.Contains("|Exc: System.NullReferenceException|", lines[1]);
            Assert.EndsWith("|Cmd: AltaTro.DeleteFacesCommand|Finished", lines[2]);
        }

        [Fact]
        public void PaintWindowFilterHidesAndShowsMaterialsByName()
        {
            var vm = new PaintWinVM(new MainModel(Host.NewProject()));
            Assert.Equal(new[] { "Analytical Panels", "Default", "Glass" }, vm.Materials.Select(m => m.Name));

            // Matching ignores case, so "GLA" keeps only Glass visible.
            vm.NameFilter = "GLA";
            Assert.True(vm.HasFilterText);
            Assert.Equal(new[] { "Glass" }, vm.Materials.Where(m => m.Visible).Select(m => m.Name));
            // A whitespace-only filter counts as empty, and every material becomes visible again.
            vm.NameFilter = " ";
            Assert.False(vm.HasFilterText);
            Assert.All(vm.Materials, m => Assert.True(m.Visible));
        }
    }
}
