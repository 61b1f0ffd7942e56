/*
 * Reads a zipped map package and turns its contents into Revit elements, and lets the user edit
 * the mesh-based DirectShapes that result. ProcessPackage and VerifyPackage scan the archive
 * entries and fill the view model with NkTask items. Import then runs the checked tasks inside one
 * transaction: it moves the project to a named shared location, links each DWG, DXF or SKP,
 * rebuilds the meshes as topography surfaces or DirectShapes, and deletes the link afterwards.
 * After that commit it places the coordinates marker and property-line families, each in its own
 * transaction. The editing methods isolate DirectShapes in the active view, ask the user to pick
 * items or faces, and then rewrite the shape of the DirectShapeType.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using TorbeLor.Architecture;
using TorbeLor.Core;

namespace AltaTro
{
    /// <summary>
    /// Holds the document, the DirectShape type library, and state that passes between import
    /// steps: the location saved before the site is moved and the ids of created elements that are
    /// moved to an existing phase.
    /// </summary>
    public class MainModel
    {
        public Document Doc { get; set; }
		/// <summary>
		/// Lets CreateDirectShape find a DirectShapeType by name and reuse it, so a later import
		/// with the same prefix, task name and group number updates that type's shape.
		/// </summary>
		private DirectShapeLibrary DSLib;
		/// <summary>
		/// Set by SetSiteCoordinates and read by RestoreSiteCoordinates, so the first must run
		/// before the second.
		/// </summary>
		private ProjectLocation OriginalLoc;

		/// <summary>
		/// Archive entry names are compared exactly against these constants, so an entry with
		/// different casing is not recognised.
		/// </summary>
		private const string OriginFileName = "Lokalt nullpunkt.txt";
		private const string AllDataFileName = "Alle data.dxf";
		private const string VegetationFileName = "Vegetasjon.skp";

		internal DisplayElem TransparentMat;

		/// <summary>
		/// Names of the shared project locations that this class looks up by name and creates when
		/// they are not found.
		/// </summary>
		internal const string NkSiteName = "Riktig plassering i Norge – Reelle koordinater";
		internal const string ExportSiteName = "Eksportér modell til Caltetra 3D Solforhold";

		/// <summary>
		/// Returns the DirectShapes the user wants to work on. If DirectShapes are already selected
		/// they are returned as they are. Otherwise the DirectShapes in the active view are
		/// filtered by whether they hold solids: editable=true keeps those with solids, false keeps
		/// mesh-only ones. That set is isolated and the user picks from it. Returns null when
		/// nothing qualifies or the pick is cancelled, because PickObjects throws on cancel and the
		/// catch turns that into null.
		/// </summary>
		internal List<ElementId> IsolateSelect(bool editable = false)
		{
			UIDocument uidoc = new UIDocument(this.Doc);
			ICollection<ElementId> selectedIds = uidoc.Selection.GetElementIds();
			ElementClassFilter dsf = new ElementClassFilter(typeof(DirectShape));
			List<ElementId> directShapeIds = selectedIds.Where(id => dsf.PassesFilter(Doc, id)).ToList();
			List<ElementId> ids;
			// A selection counts only if it holds DirectShapes; other selected elements are
			// dropped here.
			if (directShapeIds.Count > 0)
				ids = directShapeIds;
			else
			{
				View view = Doc.ActiveView;
                Options opt = new Options();
                var dsids = new FilteredElementCollector(Doc, view.Id).WhereElementIsNotElementType().OfClass(typeof(DirectShape)).ToElementIds();
				// DirectShapeHasSolids is what tells shapes already converted by MakeEditable
				// apart from raw mesh shapes.
				if (editable)
					dsids = dsids.Where(i => DirectShapeHasSolids(i, opt)).ToList();
				else
					dsids = dsids.Where(i => !DirectShapeHasSolids(i, opt)).ToList();
				if (dsids.Count > 0)
				{
					// Any earlier temporary hide/isolate is switched off first, because isolating
					// again while one is active would not give a clean view of just these shapes.
					using (Transaction tx = new Transaction(Doc, "Pelvavo: isolate in view"))
					{
						tx.Start();
						if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
							view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
						view.IsolateElementsTemporary(dsids);
						tx.Commit();
					}
					try
					{
						var selected = uidoc.Selection.PickObjects(ObjectType.Element, "Pick the items you would like to edit and press Finish.");
						ids = selected.Select(r => r.ElementId).ToList();
					}
					catch { ids = null; }
					finally
					{
						// The finally block removes the isolation whether the pick succeeded or
						// was cancelled, so the view is never left showing only the candidates.
						using (Transaction tx = new Transaction(Doc, "Pelvavo: isolate in view"))
						{
							tx.Start();
							if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
								view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
							tx.Commit();
						}
					}
				}
				else
					ids = null;
			}
			return ids;
		}
		/// <summary>
		/// Fills the paint window's material list with every Material in the document, sorted by
		/// name. Items already in the list are kept, so a second call adds the materials again.
		/// </summary>
		internal void Update(PaintWinVM paintWinVM)
		{
			FilteredElementCollector col = new FilteredElementCollector(Doc).OfClass(typeof(Material));
			foreach (Material e in col)
			{
				paintWinVM.Materials.Add(new MaterialItem(e));
			}
			paintWinVM.Materials.Sort((a, b) => a.Name.CompareTo(b.Name));
		}
		/// <summary>
		/// Applies a material to faces the user picks. It depends on MakeEditable having turned
		/// each mesh triangle into its own one-face solid. Each solid whose face centre matches a
		/// picked face centre is rebuilt as a new single-triangle open shell carrying materialId.
		/// Shows a message and stops if no DirectShape in the view holds solids.
		/// </summary>
		internal void SelectPaintFaces(ElementId materialId)
		{
			var opt = new Options();
			View view = Doc.ActiveView;
            // Only DirectShapes that MakeEditable has already converted are offered, since mesh
            // faces cannot be rebuilt this way.
            List<ElementId> Ids = new FilteredElementCollector(Doc, view.Id).WhereElementIsNotElementType().OfClass(typeof(DirectShape)).ToElementIds().Where(i => DirectShapeHasSolids(i, opt)).ToList();
			if (Ids.Count == 0)
			{
                System.Windows.MessageBox.Show("No editable items found. Please make sure to use 'Make Editable' on the items you would like to modify.", "Error", System.Windows.MessageBoxButton.OK);
                return;
            }

			IList<Reference> selection;
			using (Transaction tx = new Transaction(Doc, "Pelvavo: isolate in view"))
			{
				tx.Start();
				if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
					view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
				view.IsolateElementsTemporary(Ids);
				tx.Commit();
			}
			try
			{
				Selection sel = new UIDocument(Doc).Selection;
                // SelectFacesFilter limits face picking to the isolated ids. Cancelling throws,
                // and the catch below returns without changing anything.
                selection = sel.PickObjects(ObjectType.Face, new SelectFacesFilter(Ids), "Select the faces you would like to delete");
				if (selection.Count == 0)
					return;
			}
			catch { return; }
			finally
			{
				using (Transaction tx = new Transaction(Doc, "Pelvavo: isolate in view"))
				{
					tx.Start();
					if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
						view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
					tx.Commit();
				}
			}

			// Groups the picked faces by element so each DirectShapeType is rewritten once,
			// however many of its faces were picked.
			var dict = new Dictionary<ElementId, List<Reference>>();
			foreach (Reference r in selection)
			{
				if (!dict.TryGetValue(r.ElementId, out var list))
				{
					list = new List<Reference>();
					dict[r.ElementId] = list;
				}
				list.Add(r);
			}

			// The builder is created and disposed for each matched solid; the variable outside the
			// loop only carries it between those steps.
			using (Transaction tx = new Transaction(Doc, "Caltetra: delete faces"))
			{
				tx.Start();
                BRepBuilder bRep = null;
                foreach (var kvp in dict)
				{
					Element ele = Doc.GetElement(kvp.Key);
					List<XYZ> verts = new List<XYZ>();
					foreach (Reference r in kvp.Value)
					{
						var obj = ele.GetGeometryObjectFromReference(r);
						if (obj is Face f)
						{
							// The centre of the face's UV bounding box, evaluated on the surface,
							// gives a point that identifies the face. It is compared later with
							// the first face of each solid in the instance geometry.
							var uv = f.GetSurface().GetBoundingBoxUV();
							var middle = (uv.Min + uv.Max) / 2;
							var pt = f.Evaluate(middle);
							verts.Add(pt);
						}
					}
					var geom = ele.get_Geometry(opt);
					var shapes = new List<GeometryObject>();
                    // Only shapes whose geometry starts with a GeometryInstance are handled, which
                    // is how a DirectShape made from a type returns its geometry; any other
                    // element is skipped.
                    if (!(geom.FirstOrDefault() is GeometryInstance gi))
						continue;
					foreach (GeometryObject go in gi.GetInstanceGeometry())
					{
						if (go is Solid s)
						{
							var faces = s.Faces;
							if (faces.Size < 1) continue;
							var firstFace = faces[0];
							var uv = firstFace.GetSurface().GetBoundingBoxUV();
							var middle = (uv.Min + uv.Max) / 2;
							var center = firstFace.Evaluate(middle);
							// Tolerance 0.1 in internal units matches picked face centres to solid
							// face centres. A solid built from one triangle has only one face, so
							// faces[0] stands for the whole solid.
							if (verts.Any(p => p.IsAlmostEq(center, 0.1)))
							{
								// The three start points of the first edge loop are the triangle's
								// corners. The plane through them and the three edges rebuild the
								// same triangle with the new material.
								var list = firstFace.GetEdgesAsCurveLoops().FirstOrDefault().Select(c => c.GetEndPoint(0)).ToList();
								bRep = new BRepBuilder(BRepType.OpenShell);
								var plane = Plane.CreateByThreePoints(list[0], list[1], list[2]);
								var faceId = bRep.AddFace(BRepBuilderSurfaceGeometry.Create(plane, null), false);
								bRep.SetFaceMaterialId(faceId, materialId);
								var e1 = bRep.AddEdge(BRepBuilderEdgeGeometry.Create(list[0], list[1]));
								var e2 = bRep.AddEdge(BRepBuilderEdgeGeometry.Create(list[1], list[2]));
								var e3 = bRep.AddEdge(BRepBuilderEdgeGeometry.Create(list[2], list[0]));
								var loop = bRep.AddLoop(faceId);
                                bRep.AddCoEdge(loop, e1, false);
                                bRep.AddCoEdge(loop, e2, false);
                                bRep.AddCoEdge(loop, e3, false);
                                bRep.FinishLoop(loop);
                                bRep.FinishFace(faceId);
                                bRep.Finish();
                                shapes.Add(bRep.GetResult());
								bRep.Dispose();
							}
							else
								shapes.Add(s);
						}
						else
							shapes.Add(go);
					}
					// Setting the shape on the DirectShapeType changes every instance that uses
					// this type, not just the picked element.
					var ds = Doc.GetElement(ele.GetTypeId()) as DirectShapeType;
					ds.SetShape(shapes);
				}
				tx.Commit();
			}

			
		}

		/// <summary>
		/// Deletes faces the user picks from the given DirectShapes. It uses the same face-centre
		/// matching as SelectPaintFaces but leaves the matched solid out of the new shape instead
		/// of rebuilding it. validIds are expected to be DirectShapes already converted by
		/// MakeEditable, since only Solid objects are matched.
		/// </summary>
		internal void SelectDeleteFaces(List<ElementId> validIds)
		{
			View view = Doc.ActiveView;
			IList<Reference> selection;
			using (Transaction tx = new Transaction(Doc, "Pelvavo: isolate in view"))
			{
				tx.Start();
				if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
					view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
				view.IsolateElementsTemporary(validIds);
				tx.Commit();
			}
			try
			{
				Selection sel = new UIDocument(Doc).Selection;
                // Cancelling or picking nothing returns before any transaction opens, so the
                // shapes stay unchanged.
                selection = sel.PickObjects(ObjectType.Face, new SelectFacesFilter(validIds), "Select the faces you would like to delete");
				if (selection.Count == 0)
					return;
			}
			catch { return; }
			finally
			{
				using (Transaction tx = new Transaction(Doc, "Pelvavo: isolate in view"))
				{
					tx.Start();
					if (view.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate))
						view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
					tx.Commit();
				}
			}

			var dict = new Dictionary<ElementId, List<Reference>>();
			foreach (Reference r in selection)
			{
				if (!dict.TryGetValue(r.ElementId, out var list))
				{
					list = new List<Reference>();
					dict[r.ElementId] = list;
				}
				list.Add(r);
			}
			Options opt = new Options();
			using (Transaction tx = new Transaction(Doc, "Caltetra: delete faces"))
			{
				tx.Start();
				foreach (var kvp in dict)
				{
					Element ele = Doc.GetElement(kvp.Key);
					List<XYZ> verts = new List<XYZ>();
					foreach (Reference r in kvp.Value)
					{
						var obj = ele.GetGeometryObjectFromReference(r);
						if (obj is Face f)
						{
							var uv = f.GetSurface().GetBoundingBoxUV();
							var middle = (uv.Min + uv.Max) / 2;
							var pt = f.Evaluate(middle);
							verts.Add(pt);
						}
					}
					var geom = ele.get_Geometry(opt);
					var shapes = new List<GeometryObject>();
                    if (!(geom.FirstOrDefault() is GeometryInstance gi))
						continue;
					foreach (GeometryObject go in gi.GetInstanceGeometry())
					{
						if (go is Solid s)
						{
							var faces = s.Faces;
							if (faces.Size < 1) continue;
							var firstFace = faces[0];
							var uv = firstFace.GetSurface().GetBoundingBoxUV();
							var middle = (uv.Min + uv.Max) / 2;
							var center = firstFace.Evaluate(middle);
							// A matched solid is skipped, so it is missing from the list passed to
							// SetShape, which deletes it. Geometry that is not a solid is always
							// kept.
							if (verts.Any(p => p.IsAlmostEq(center, 0.1)))
								continue;
							else
								shapes.Add(s);
						}
						else
							shapes.Add(go);
					}
					// The rewritten list replaces the type's whole shape, so every instance of
					// that type loses the same faces.
					var ds = Doc.GetElement(ele.GetTypeId()) as DirectShapeType;
					ds.SetShape(shapes);
				}
				tx.Commit();
			}


		}

		/// <summary>
		/// True when the element's first geometry object is a GeometryInstance whose instance
		/// geometry contains at least one Solid. Returns false for a missing element and for
		/// geometry that does not start with an instance.
		/// </summary>
		internal bool DirectShapeHasSolids(ElementId id, Options opt)
		{
			Element ele = Doc.GetElement(id);
			if (ele == null) return false;
			var geom = ele.get_Geometry(opt);
			if (!(geom.FirstOrDefault() is GeometryInstance gi))
				return false;
			return gi.GetInstanceGeometry().Any(g => g is Solid);
		}

		/// <summary>
		/// Converts each listed DirectShape from mesh geometry to per-triangle solids inside one
		/// transaction. The private overload needs an open transaction.
		/// </summary>
		internal void MakeEditable(List<ElementId> items)
		{
			Options opt = new Options();
			using (Transaction tx = new Transaction(Doc, "Pelvavo: make items editable"))
			{
				tx.Start();
                foreach (var id in items)
                    MakeEditable(id, opt);
				tx.Commit();
			}
		}
        /// <summary>
        /// Rebuilds one DirectShapeType: each triangle of each Mesh becomes a separate open-shell
        /// BRep face with the mesh's material, so faces can later be picked, painted or deleted one
        /// by one. Returns with no change if any solid is found, since the shape then counts as
        /// already converted. Geometry that is neither Mesh nor Solid is not carried into the new
        /// shape.
        /// </summary>
        private void MakeEditable(ElementId id, Options opt)
        {
            Element ele = Doc.GetElement(id);
            var geom = ele.get_Geometry(opt);
            List<XYZ> verts = new List<XYZ>(3);
            BRepBuilder bRep = null;
            var shapes = new List<GeometryObject>();
            if (!(geom.FirstOrDefault() is GeometryInstance gi))
                return;
            foreach (GeometryObject go in gi.GetInstanceGeometry())
            {
                // The early return comes before SetShape, so a shape already holding solids is
                // never overwritten. Meshes met before the solid are also left as they are.
                if (go is Solid)
                    return;
                else if (go is Mesh m)
                {
                    // The material is read from the mesh, so every triangle of a mesh keeps that
                    // mesh's material in its own face.
                    ElementId mId = m.MaterialElementId;
					for (int tri = 0; tri < m.NumTriangles; tri++)
					{
						verts.Clear();
						MeshTriangle t = m.get_Triangle(tri);
						for (int v = 0; v < 3; v++)
							verts.Add(t.get_Vertex(v));
						// Each triangle gets a fresh builder because BRepBuilder produces one
						// result per Finish. A triangle with collinear vertices would make
						// CreateByThreePoints throw and abort the whole transaction.
						bRep = new BRepBuilder(BRepType.OpenShell);
						var plane = Plane.CreateByThreePoints(verts[0], verts[1], verts[2]);
						var faceId = bRep.AddFace(BRepBuilderSurfaceGeometry.Create(plane, null), false);
						bRep.SetFaceMaterialId(faceId, mId);
						var e1 = bRep.AddEdge(BRepBuilderEdgeGeometry.Create(verts[0], verts[1]));
						var e2 = bRep.AddEdge(BRepBuilderEdgeGeometry.Create(verts[1], verts[2]));
						var e3 = bRep.AddEdge(BRepBuilderEdgeGeometry.Create(verts[2], verts[0]));
						var loop = bRep.AddLoop(faceId);
						bRep.AddCoEdge(loop, e1, false);
						bRep.AddCoEdge(loop, e2, false);
						bRep.AddCoEdge(loop, e3, false);
						bRep.FinishLoop(loop);
						bRep.FinishFace(faceId);
						bRep.Finish();
						shapes.Add(bRep.GetResult());
						bRep.Dispose();
					}
				}
            }
			// Applied to the type, so all instances sharing this DirectShapeType change together.
			var ds = Doc.GetElement(ele.GetTypeId()) as DirectShapeType;
			ds.SetShape(shapes);
        }




		/// <summary>
		/// Collects the ids of topography surfaces and DirectShapes created during an import;
		/// Import moves them all to the existing phase before committing.
		/// </summary>
		List<ElementId> IdsToMoveToExisting = new List<ElementId>();
		/// <summary>
		/// Matches package DWG names that end in "_meters.dwg". Group 1 captures the layer-like
		/// name made of letters and spaces with at most one underscore, which ProcessPackage uses
		/// to pick the task type.
		/// </summary>
		private Regex MetricDwg = new Regex(@"autocad_release\d{0,4}_([a-z ]+_{0,1}[a-z ]+)_[a-z0-9_ ]+(_meters\.dwg)$", RegexOptions.IgnoreCase);
		/// <summary>
		/// Groups 1 and 2 capture the X and Y scale in millimetres from the orthophoto file name;
		/// AddOrtofotoMaterial converts them later.
		/// </summary>
		private Regex OrtofotoJpg = new Regex(@"Ortofoto_scale_x([-\d]+)mm_y([-\d]+)mm_offset_x[-\d]+mm_y[-\d]+mm\.jpg", RegexOptions.IgnoreCase);
		private XYZ MoveVec = XYZ.Zero;

		/// <summary>
		/// The DirectShape library is fetched once per model, so types added during one import can
		/// be reused by later groups with the same name.
		/// </summary>
		public MainModel(Document doc)
		{
			this.Doc = doc;
			DSLib = DirectShapeLibrary.GetDirectShapeLibrary(Doc);
		}

		/// <summary>
		/// Returns the shared coordinates of the internal origin in the active location, converted
		/// from internal units to metres.
		/// </summary>
		public (double EW, double NS) GetProjectLocation()
		{
			var pos = Doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
			var p1 = CompUnits.ConvertFromInternalToMeters(pos.EastWest);
			var p2 = CompUnits.ConvertFromInternalToMeters(pos.NorthSouth);
			return (p1, p2);
		}

		/// <summary>
		/// Returns every material, and every category a DirectShape may use, each list sorted by
		/// name, for the UI to fill its choices.
		/// </summary>
		internal (List<DisplayElem>, List<DisplayElem>) GetRevitData()
		{
			var materials = new List<DisplayElem>();
			foreach (Element e in new FilteredElementCollector(Doc).OfClass(typeof(Material)))
				materials.Add(new DisplayElem(e));
			materials.Sort((a, b) => a.Name.CompareTo(b.Name));
			var categories = new List<DisplayElem>();
            foreach (Category c in Doc.Settings.Categories)
            {
				if (DirectShape.IsValidCategoryId(c.Id, Doc))
				    categories.Add(new DisplayElem(c.Name, c.Id));
            }
			categories.Sort((a,b) => a.Name.CompareTo(b.Name));
			return (materials, categories);
		}

		/// <summary>
		/// Returns true only when the archive holds the origin file and at least one metric DWG.
		/// Names containing "Alle data" are excluded from the DWG test. A missing file returns
		/// false; a broken archive shows the exception and also returns false.
		/// </summary>
		internal bool VerifyPackage(string packagePath)
		{
			if (!File.Exists(packagePath))
				return false;
			bool VerifiedOrigin = false;
			bool VerifiedMap = false;
			try
			{
				using (ZipArchive archive = ZipFile.OpenRead(packagePath))
				{
					foreach (ZipArchiveEntry entry in archive.Entries)
					{
						var name = entry.Name;
						if (name == OriginFileName)
							VerifiedOrigin = true;
						else if (!name.Contains("Alle data"))
						{
							// The loop stops once both parts are found, so large archives are not
							// scanned further than needed.
							if (MetricDwg.IsMatch(name))
								VerifiedMap = true;
						}
						if (VerifiedOrigin && VerifiedMap)
							break;					
					}
				}
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace, "Error");
			}
			return VerifiedOrigin && VerifiedMap;
		}

		/// <summary>
		/// Runs every checked task and reports all failures in one dialog. Each task's exception is
		/// caught separately, so one bad layer does not stop the rest. The main transaction uses
		/// LineWarningIgnore to preprocess failures, and the property-line and marker steps run
		/// after its commit in their own transactions.
		/// </summary>
		internal void Import(MainVM vm)
		{
            List<string> errors = new List<string>();
			if (vm.NoAssetsFound)
				errors.Add("Render assets could not be set because this document contains no source assets.");
			ElementId dxfPlaceHolder = null;
			// SetSiteCoordinates must come before any link, because links placed with Shared
			// placement use the active location it switches to.
			using (Transaction tx = new Transaction(Doc, "link"))
            {
                FailureHandlingOptions failOpt = tx.GetFailureHandlingOptions();
                failOpt.SetFailuresPreprocessor(new LineWarningIgnore());
                tx.SetFailureHandlingOptions(failOpt);
                tx.Start();
				SetSiteCoordinates(vm);
				NkTask OrtofotoTask = null;
				DWGImportOptions dwgLinkOpt = new DWGImportOptions() { AutoCorrectAlmostVHLines = false, Placement = ImportPlacement.Origin, Unit = ImportUnit.Meter, ThisViewOnly = false };

				// A task whose IsChecked is null is not skipped here; only an explicit false skips
				// it.
				foreach (var t in vm.Tasks)
				{
					if (t.IsChecked == false)
						continue;
					try
					{
						switch (t.Type)
						{
							// The 2D map link is kept, not deleted, and when its custom action is
							// on its instance id is passed later to PlacePropertyLines as the
							// source of the boundary lines.
							case TaskType.TwoDee:
								ElementId placeholder = PlaceDXFLink(t, dwgLinkOpt, vm);
								if (t.CustomAction)
									dxfPlaceHolder = placeholder;
								ProgressWin.Increment();
								break;
							// The orthophoto is held back until all other tasks are done, because
							// it needs the "topoId" that CreateTopography stores on the terrain
							// task.
							case TaskType.Ortofoto:
								OrtofotoTask = t;
								break;
							default:
								ProcessTask(t, dwgLinkOpt, vm.Prefix);
								break;
						}
					}
					catch (Exception e)
					{
						errors.Add(t.Name + ": " + e.Message);
					}
				}
				if (OrtofotoTask != null)
				{
					try
					{
						AddOrtofotoMaterial(OrtofotoTask, vm);
					}
					catch (Exception e)
					{
						errors.Add(OrtofotoTask.Name + ": " + e.Message);
					}
					ProgressWin.Increment();
				}
				// Switches back to the location that was active before import and sets the
				// geographic coordinate system; failure is only reported, the import still
				// commits.
				if (!RestoreSiteCoordinates(vm))
					errors.Add($"Failed to set project coordinates relative to '{vm.Coordinatesystem}'.");

				// Every created element is moved to the phase GetExistingPhaseId returns, so the
				// imported surroundings show as existing rather than new construction.
				var existingPhaseId = GetExistingPhaseId();
				foreach (var id in IdsToMoveToExisting)
				{
					var ele = Doc.GetElement(id);
					ele.CreatedPhaseId = existingPhaseId;
				}

				// In a 3D view the phase filter is cleared and shading with smooth edges is set at
				// once. Otherwise App queues opening the default 3D view and then clearing its
				// filter, since the new view does not exist until the posted command has run.
				if (Doc.ActiveView is View3D v3d)
				{
					v3d.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(ElementId.InvalidElementId);
					v3d.DisplayStyle = DisplayStyle.Shading;
					var dm = v3d.GetViewDisplayModel();
					dm.SmoothEdges = true;
					v3d.SetViewDisplayModel(dm);
				}
				else
				{
					var hashCode = Doc.GetHashCode();
					App.AddTask(OpenADefault3dView, hashCode);
					App.AddTask(ClearPhaseFilter, hashCode);
				}

				// Makes sure the true-north shared parameter exists before it is written; the
				// write is skipped if the parameter still cannot be found.
				var param = new ParameterData[] { ParameterLookup.NK_TrueNorth };
				AltaTro.ExportWinModel.CheckSharedParameters(Doc, param);
				var projInfo = Doc.ProjectInformation;
				projInfo.get_Parameter(ParameterLookup.NK_TrueNorth.Id)?.Set(vm.TrueNorth);

				// Committed before the marker and property lines are placed, because those methods
				// open their own transactions.
				tx.Commit();
                PlaceCoordinatesFamily(vm);
				if (dxfPlaceHolder != null)
				{
					try
					{
						PlacePropertyLines(dxfPlaceHolder, existingPhaseId);
					}
					catch (Exception e)
					{
						errors.Add("Eiendomsgrense: " + e.Message);
					}
				}
			}
			// ProgressWin.Complete is called before the dialog so the progress window closes
			// before the error report shows.
			if (errors.Any())
			{
				var sb = new StringBuilder();
				sb.AppendLine("The following issue(s) occured:");
				sb.AppendLine();
				foreach (var error in errors)
					sb.AppendLine(error);
				ProgressWin.Complete();
				TaskDialog.Show("Error", sb.ToString());
			}
		}

		/// <summary>
		/// Places property-line families along the boundary lines of the kept 2D link. Each line
		/// end gets the ground height under it by casting a ray upward from below the topography in
		/// a temporary 3D view. The transaction holding that view is rolled back, so the view never
		/// stays in the model. Throws if the family cannot be found or loaded.
		/// </summary>
		private void PlacePropertyLines(ElementId dxfInstId, ElementId existingPhaseId)
		{
			var placeHolder = Doc.GetElement(dxfInstId);
			var geo = placeHolder.get_Geometry(new Options());
			var lines = new List<Line>();
			double revitTolerance = Doc.Application.ShortCurveTolerance;
			foreach (GeometryObject o in geo)
			{
				if (o is GeometryInstance gi)
				{
					foreach (GeometryObject typeGeom in gi.GetInstanceGeometry())
					{
						var style = Doc.GetElement(typeGeom.GraphicsStyleId) as GraphicsStyle;
						// Only geometry whose graphics style category is named eiendomsgrense, in
						// any letter case, is used.
						if (style?.GraphicsStyleCategory?.Name.ToLower() != "eiendomsgrense")
							continue;
						if (typeGeom is Line l)
							lines.Add(l);
						// A polyline is split into straight segments. Points within
						// ShortCurveTolerance of the previous kept point are skipped, because
						// CreateBound rejects lines shorter than that.
						if (typeGeom is PolyLine pl)
						{
							var coords = pl.GetCoordinates();
							var prev = coords[0];
							for (int i = 1; i < coords.Count; i++)
							{
								var current = coords[i];
								if (prev.DistanceTo(current) <= revitTolerance)
									continue;
								lines.Add(Line.CreateBound(prev, current));
								prev = current;
							}
						}
					}
				}
			}
			// The combined bounding box of all topography gives the height range used to place the
			// ray origins and the fallback height.
			var filteredCol = new FilteredElementCollector(Doc).OfCategory(BuiltInCategory.OST_Topography).WhereElementIsNotElementType();
			var elements = filteredCol.ToElements();
			Outline boundCheck = null;
			foreach (var e in elements)
			{
				var bb = e.get_BoundingBox(null);
				if (boundCheck == null)
					boundCheck = new Outline(bb.Min, bb.Max);
				else
				{
					boundCheck.AddPoint(bb.Min);
					boundCheck.AddPoint(bb.Max);
				}
			}

			// Rays start 1 unit below the lowest topography point so they always cast upward into
			// the surface. With no topography, the start is 0 and the fallback height is 0.
			var minZ = boundCheck != null ? boundCheck.MinimumPoint.Z - 1 : 0;
			// The fallback is the middle of the topography height range. For a box from Z=10 to
			// Z=30 a point with no hit gets height 20.
			var maxZ = ((boundCheck?.MaximumPoint.Z + boundCheck?.MinimumPoint.Z)/2) ?? 0;

			var minMax = new List<(XYZ Coord, double Height)>();
			var lineHeights = new List<(Line, double, double)>();
			// 9.8425 internal feet is 3 m; it is added to both end heights to give the height of
			// the line family.
			var offset = 9.8425;
			// ReferenceIntersector needs a 3D view. The view is created, made to show only
			// topography, and then discarded by the rollback below.
			using (Transaction tx = new Transaction(Doc, "temp"))
			{
				tx.Start();

                var cols = new FilteredElementCollector(Doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>();
				var type3D = cols.First(t => t.ViewFamily == ViewFamily.ThreeDimensional);
				var view = View3D.CreateIsometric(Doc, type3D.Id);
				// Made permanent so the intersector sees only the topography; temporary isolation
				// alone is not enough for it.
				view.IsolateElementsTemporary(elements.Select(t => t.Id).ToList());
				view.ConvertTemporaryHideIsolateToPermanent();

				// No element filter is given, so hits are limited by what the isolated view shows.
				var ri = new ReferenceIntersector(view);

				foreach (var l in lines)
				{
					var pt1 = l.GetEndPoint(0);
					pt1 = new XYZ(pt1.X, pt1.Y, minZ);
					var pt2 = l.GetEndPoint(1);
					pt2 = new XYZ(pt2.X, pt2.Y, minZ);

					double p1Height, p2Height;
					// Shared line ends are looked up in the cache first, so neighbouring segments
					// reuse one ray result and get the same height at their joint.
					var mm = FindHeightMatch(minMax, pt1);
					if (mm != null)
						p1Height = mm.Value;
					else
					{
						// The ray goes along +Z from below the ground; the first hit's Z is the
						// ground height.
						p1Height = ri.FindNearest(pt1, XYZ.BasisZ)?.GetReference().GlobalPoint.Z ?? maxZ;
						minMax.Add((pt1, p1Height));
					}
					mm = FindHeightMatch(minMax, pt2);
					if (mm != null)
						p2Height = mm.Value;
					else
					{
						p2Height = ri.FindNearest(pt2, XYZ.BasisZ)?.GetReference().GlobalPoint.Z ?? maxZ;
						minMax.Add((pt2, p2Height));
					}
					lineHeights.Add((l, p1Height, p2Height));
				}
				// Rolling back removes the temporary 3D view and its permanent isolation; the
				// heights are already copied into lineHeights.
				tx.RollBack();
			}
			var structType = Autodesk.Revit.DB.Structure.StructuralType.NonStructural;
			var baseLevel = GetBaseLevel();
			// Found in the model or loaded from the add-in folder; a missing family stops the
			// method before any instance is placed.
			var fam = GetFamily(Doc, "Nk_PropertyLine");
			if (fam == null)
				throw new FileNotFoundException("Nk_PropertyLine.rfa could not be loaded.");
			var symbol = Doc.GetElement(fam.GetFamilySymbolIds().First()) as FamilySymbol;
			using (Transaction tx = new Transaction(Doc, "place boundaries"))
			{
				FailureHandlingOptions failOpt = tx.GetFailureHandlingOptions();
				failOpt.SetFailuresPreprocessor(new LineWarningIgnore());
				tx.SetFailureHandlingOptions(failOpt);

				tx.Start();
				if (!symbol.IsActive)
					symbol.Activate();

				// Each line becomes a line-based instance on the base level, set to the existing
				// phase. Its family parameters receive both end heights plus the offset and the
				// lower ground height as base offset.
				foreach (var (l, p1Height, p2Height) in lineHeights)
				{
					var instance = Doc.Create.NewFamilyInstance(l, symbol, baseLevel, structType);
					instance.CreatedPhaseId = existingPhaseId;
					instance.LookupParameter("HeightA")?.Set(p1Height + offset);
					instance.LookupParameter("HeightB")?.Set(p2Height + offset);
					instance.LookupParameter("BaseOffset")?.Set(Math.Min(p1Height, p2Height));
				}
				tx.Commit();
			}
			return;
		}

		/// <summary>
		/// Returns the height of the first cached point that IsAlmostEq treats as equal to test
		/// with tolerance 3, or null when none matches.
		/// </summary>
		private double? FindHeightMatch(List<(XYZ,double)> cache, XYZ test)
		{
			foreach (var (pt, height) in cache)
			{
				if (pt.IsAlmostEq(test, 3))
					return height;				
			}
			return null;
		}

		/// <summary>
		/// Places the coordinates marker at the internal origin in a site plan view and writes the
		/// system name and the north and east values into it. Does nothing if the family cannot be
		/// found or loaded.
		/// </summary>
		private void PlaceCoordinatesFamily(MainVM vm)
		{
			Family family = GetFamily(Doc, "Nk_Coordinates");
			if (family == null)
				return;
			var symbolId = family.GetFamilySymbolIds().First();
			var symbol = Doc.GetElement(symbolId) as FamilySymbol;
			using (Transaction tx = new Transaction(Doc, "place origin mark"))
			{
				tx.Start();
				if (!symbol.IsActive)
					symbol.Activate();
				var view = GetBaseView();
				// The view-specific overload is used, so the marker is an annotation-type instance
				// in that plan only.
				var instance = Doc.Create.NewFamilyInstance(XYZ.Zero, symbol, view);
				instance.LookupParameter("System")?.Set(vm.System);
				instance.LookupParameter("North")?.Set($"{vm.NSNewLoc}");
				instance.LookupParameter("East")?.Set($"{vm.EWNewLoc}");
				tx.Commit();
			}

		}

		/// <summary>
		/// Returns the first non-template floor plan whose name starts with "site" in any case. If
		/// none exists it creates "Site Plan" on the level nearest elevation 0.
		/// </summary>
		private View GetBaseView()
		{
			var siteViews = new FilteredElementCollector(Doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault(p => !p.IsTemplate && p.ViewType == ViewType.FloorPlan && p.Name.ToLower().StartsWith("site"));
			if (siteViews != null)
				return siteViews;
			var col = new FilteredElementCollector(Doc).OfClass(typeof(Level));
			var baseLevel = col.Cast<Level>().OrderBy(x => Math.Abs(x.Elevation)).First().Id;
			var viewTypeId = new FilteredElementCollector(Doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().First(vt => vt.ViewFamily == ViewFamily.FloorPlan).Id;
			var view = ViewPlan.Create(Doc, viewTypeId, baseLevel);
			view.Name = "Site Plan";
			var vr = view.GetViewRange();
			// Top clip and cut plane are raised by 3000 internal units so terrain well above the
			// level still shows in the plan.
			vr.SetOffset(PlanViewPlane.TopClipPlane, 3000);
			vr.SetOffset(PlanViewPlane.CutPlane, 3000);
			view.SetViewRange(vr);
			return view;
		}

		/// <summary>
		/// Posts the Default 3D View command, which runs only after the current command ends; that
		/// is why Import queues it through App.
		/// </summary>
		private void OpenADefault3dView(UIApplication app)
		{
			RevitCommandId cmd = RevitCommandId.LookupPostableCommandId(PostableCommand.Default3DView); //33169
			app.PostCommand(cmd);
		}
		/// <summary>
		/// Queued after OpenADefault3dView, so ActiveView is the 3D view that command opened. Uses
		/// the same display settings Import applies to a 3D view directly.
		/// </summary>
		private void ClearPhaseFilter(UIApplication app)
		{
			var uidoc = app.ActiveUIDocument;
			var view = uidoc.ActiveView;
			using (Transaction tx = new Transaction(Doc, "Caltetra: update view display"))
			{
				tx.Start();
				view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).Set(ElementId.InvalidElementId);
				view.DisplayStyle = DisplayStyle.Shading;
				var dm = view.GetViewDisplayModel();
				dm.SmoothEdges = true;
				view.SetViewDisplayModel(dm);
				tx.Commit();
			}
		}

		/// <summary>
		/// Returns the phase named "Existing". Otherwise returns the phase just before the active
		/// view's phase; the first phase if the view already uses it; null when the view's phase is
		/// not found.
		/// </summary>
		private ElementId GetExistingPhaseId()
		{
			var phaseCol = Doc.Phases;
			foreach (Phase p in phaseCol)
			{
				if (p.Name == "Existing")
					return p.Id;
			}
			// Example: phases [A, B, C] with the view on C give B; with the view on A give A.
			var viewPhaseId = Doc.ActiveView.get_Parameter(BuiltInParameter.VIEW_PHASE).AsElementId();
			for (int i = 0; i < phaseCol.Size; i++)
			{
				var phase = phaseCol[i];
				if (phase.Id == viewPhaseId)
				{
					if (i == 0)
						return phase.Id;
					return phaseCol[i - 1].Id;
				}
			}
			return null;
		}

		/// <summary>
		/// Sets the orthophoto as the diffuse bitmap of the terrain's material. The bitmap is
		/// scaled by the size in the file name and offset so it starts at the terrain's minimum
		/// corner. Returns silently if the terrain task is not checked, has no "topoId", or its
		/// material has no appearance asset.
		/// </summary>
		private void AddOrtofotoMaterial(NkTask t, MainVM vm)
		{
			NkTask terrainTask = vm.Tasks.FirstOrDefault(a => a.IsTerrainTask);
			// "topoId" is set only by CreateTopography on success, so a static DirectShape terrain
			// gives no target for the photo.
			if (terrainTask == null || terrainTask.IsChecked != true)
				return;
			if (!terrainTask.Metadata.TryGetValue("topoId", out string topoId))
				return;
			TopographySurface ground = Doc.GetElement(topoId) as TopographySurface;
			var shift = ground.get_BoundingBox(null).Min;
			// The offset is the negated lower-left corner of the topography, multiplied by 12 as
			// the asset distance value.
			double shiftX = -shift.X * 12, shiftY = -shift.Y * 12;
			// The millimetre sizes from the file name are divided by 25.4. For example, a captured
			// 254000 becomes 10000.
			double scaleX = int.Parse(t.Metadata["scaleX"]) / 25.4, scaleY = int.Parse(t.Metadata["scaleY"]) / 25.4;

			Material mat = Doc.GetElement(ground.MaterialId) as Material;
			var appAssElem = Doc.GetElement(mat.AppearanceAssetId) as AppearanceAssetElement;
			if (appAssElem == null)
				return;
			var oriAsset = appAssElem.GetRenderingAsset();
			// Appearance assets can only be changed inside an edit scope, which must be committed
			// for the changes to stay.
			using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(Doc))
			{
				Asset editableAsset = editScope.Start(appAssElem.Id);
				AssetProperty unifiedBitmap = editableAsset.FindByName("generic_diffuse");
				Asset uAsset = unifiedBitmap.GetSingleConnectedAsset();
				// When no bitmap is connected to the diffuse slot, a UnifiedBitmap is connected
				// first so the property lookups below find something.
				if (uAsset == null)
				{
					unifiedBitmap.AddConnectedAsset("UnifiedBitmap");
					uAsset = unifiedBitmap.GetSingleConnectedAsset();
				}

				var bitmapProp = uAsset.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) as AssetPropertyString;
				bitmapProp.Value = t.ResourcePath;

				var repeatU = uAsset.FindByName(UnifiedBitmap.TextureURepeat) as AssetPropertyBoolean;
				repeatU.Value = false;
				var repeatV = uAsset.FindByName(UnifiedBitmap.TextureVRepeat) as AssetPropertyBoolean;
				repeatV.Value = false;

				var scaleLock = uAsset.FindByName(UnifiedBitmap.TextureScaleLock) as AssetPropertyBoolean;
				scaleLock.Value = false;

				var scaleXProp = uAsset.FindByName(UnifiedBitmap.TextureRealWorldScaleX) as AssetPropertyDistance;
				scaleXProp.Value = scaleX;
				var scaleYProp = uAsset.FindByName(UnifiedBitmap.TextureRealWorldScaleY) as AssetPropertyDistance;
				scaleYProp.Value = scaleY;

				var offsetX = uAsset.FindByName(UnifiedBitmap.TextureRealWorldOffsetX) as AssetPropertyDistance;
				offsetX.Value = shiftX;
				var offsetY = uAsset.FindByName(UnifiedBitmap.TextureRealWorldOffsetY) as AssetPropertyDistance;
				offsetY.Value = shiftY;

				// The false argument commits without asking to resolve conflicts in the shared
				// appearance asset.
				editScope.Commit(false);
			}
		}

        /// <summary>
        /// Reactivates the location saved by SetSiteCoordinates and applies the coordinate system.
        /// Returns true only if the coordinate system was set; latitude and longitude are written
        /// either way.
        /// </summary>
        private bool RestoreSiteCoordinates(MainVM vm)
        {
			Doc.ActiveProjectLocation = OriginalLoc;
            var s = Doc.ActiveProjectLocation.GetSiteLocation();
            bool setCoordSys = false;
            try
            {
                // Tried first with the text from the origin file as given.
                s.SetGeoCoordinateSystem(vm.Coordinatesystem);
                setCoordSys = true;
            }
            catch
            {
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        // The text after the first colon is the code used to fetch a WKT
                        // definition online; "ABC:1234" gives "1234". Download or parse failures
                        // leave the result false.
                        int colonIndex = vm.Coordinatesystem.IndexOf(':');
                        var code = vm.Coordinatesystem.Substring(colonIndex + 1);
                        var url = $"https://epsg.io/{code}.wkt";
                        var wkt = wc.DownloadString(url);
						s.SetGeoCoordinateSystem(wkt);
                        setCoordSys = true;
					}
                }
                catch { }
            }

			// Converts degrees to radians; 60° gives about 1.047.
			s.Latitude = vm.Lat / 180 * Math.PI;
            s.Longitude = vm.Lon / 180 * Math.PI;
            return setCoordSys;
		}


		/// <summary>
		/// Imports one task. A parent with no resource file only recurses into its checked
		/// subtasks. Otherwise the file is linked, its meshes become topography or DirectShapes,
		/// and the link instance and its type are deleted again.
		/// </summary>
		private void ProcessTask(NkTask t, DWGImportOptions dwgLinkOpt, string prefix)
		{
			if (string.IsNullOrWhiteSpace(t.ResourcePath) && !t.IsSubTask)
			{
				foreach (var subTask in t.Subtasks)
				{
					if (subTask.IsChecked == false)
						continue;
					ProcessTask(subTask, dwgLinkOpt, prefix);
				}
				return;
			}
			ElementId placeHolderDwgId;
			// Vegetation comes as a SKP linked in feet with Shared placement; other layers use the
			// DWG options, and a failed DWG link leaves the task without elements.
			if (t.IsVegetationTask)
			{
				var skpLinkOpt = new SKPImportOptions
				{
					Unit = ImportUnit.Foot,
					Placement = ImportPlacement.Shared
				};
				placeHolderDwgId = Doc.Link(t.ResourcePath, skpLinkOpt, Doc.ActiveView);
			}
			else
			{
				if (!Doc.Link(t.ResourcePath, dwgLinkOpt, Doc.ActiveView, out placeHolderDwgId))
					return;
			}
			var placeHolderElement = Doc.GetElement(placeHolderDwgId);
			var geom = placeHolderElement.get_Geometry(new Options());
			// Vegetation also yields solids, which GetMeshes triangulates into meshes so they go
			// through the same path.
			var meshes = GetMeshes(geom, null, t.IsVegetationTask);

			// The counter is shared over all meshes of the task so each group gets a distinct type
			// name suffix.
			var j = 1;
			var veggieIds = new List<ElementId>();
			foreach (var m in meshes)
				veggieIds.AddRange(ProcessMesh(m, t, prefix, ref j));

			if (t.IsVegetationTask)
			{
				// The "Nk_Vegetation" selection filter is reused and cleared or created, so it
				// holds only the vegetation from the latest import.
				var selFilter = new FilteredElementCollector(Doc).OfClass(typeof(SelectionFilterElement)).FirstOrDefault(e => e.Name == "Nk_Vegetation") as SelectionFilterElement;
				if (selFilter == null)
					selFilter = SelectionFilterElement.Create(Doc, "Nk_Vegetation");
				else
					selFilter.Clear();
				selFilter.AddSet(veggieIds);
			}
			// The type id is read before the instance is deleted, because the element cannot be
			// read afterwards.
			var typeId = Doc.GetElement(placeHolderDwgId).GetTypeId();
			ProgressWin.Increment();
			Doc.Delete(placeHolderDwgId);
			// Deleting the link type can fail; that error is ignored so the task still counts as
			// done.
			try
			{
				Doc.Delete(typeId);
			}
			catch
			{ }
		}

		/// <summary>
		/// Writes a cleaned copy of the DXF next to the package and links it with Shared placement.
		/// Returns the link instance id, which stays in the model; throws if linking fails.
		/// </summary>
		private ElementId PlaceDXFLink(NkTask t, DWGImportOptions dwgLinkOpt, MainVM vm)
		{
			var clonedOpt = new DWGImportOptions(dwgLinkOpt) { Placement = ImportPlacement.Shared };
			var dir = Path.GetDirectoryName(vm.PackagePath);
			// The prefix keeps the copy from one package apart from the copy of another in the
			// same folder.
			var savePath = Path.Combine(dir, vm.Prefix + AllDataFileName);
			FixDXFContent(t.ResourcePath, savePath);
			if (!Doc.Link(savePath, clonedOpt, Doc.ActiveView, out var placeHolderDwgId))
				throw new Exception("Failed to link DXF.");
			return placeHolderDwgId;
		}
		/// <summary>
		/// Copies the file line by line; any line beginning with "NaN" is written as "0.0".
		/// </summary>
		private void FixDXFContent(string sourcePath, string savePath)
		{
			using (var writer = new StreamWriter(savePath))
			{
				foreach (var line in File.ReadLines(sourcePath))
				{
					var toWrite = line.StartsWith("NaN") ? "0.0" : line;
					writer.WriteLine(toWrite);
				}
			}
		}


		/// <summary>
		/// Creates a topography surface straight from the group's triangles, keeping the mesh
		/// facets, names its type and tracks it for the existing phase.
		/// </summary>
		private void CreateStaticTopography(FaceGroup grp, IList<XYZ> verts, NkTask t, string prefix, ref int j)
		{
			var typeName = $"{prefix}{t.Name}_{j}";
			// Facet indices refer to the full vertex list, so verts must be the mesh's complete
			// vertex list.
			List<PolymeshFacet> facets = grp.Faces.Select(f => new PolymeshFacet(f[0], f[1], f[2])).ToList();
			var ts = TopographySurface.Create(Doc, verts, facets);
			IdsToMoveToExisting.Add(ts.Id);
			ts.MaterialId = t.SelectedMaterial.Id;
			ts.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME).Set(typeName);
		}

		/// <summary>
		/// Creates a topography surface from the group's points alone, letting Revit triangulate
		/// them. Returns null on any failure, deleting a half-made surface, so ProcessMesh falls
		/// back to a DirectShape.
		/// </summary>
		private TopographySurface CreateTopography(FaceGroup grp, IList<XYZ> verts, NkTask t, string prefix, ref int j)
		{
			TopographySurface ts = null;
			try
			{
				var typeName = $"{prefix}{t.Name}_{j}";
				var groupPoints = grp.Vertices.Select(i => verts[i]).ToList();
				// Points too close together are merged first, since TopographySurface.Create
				// rejects near-identical points.
				var points = GetUniquePoints(groupPoints);
				ts = TopographySurface.Create(Doc, points);
				ts.MaterialId = t.SelectedMaterial.Id;
				ts.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_NAME).Set(typeName);
				IdsToMoveToExisting.Add(ts.Id);
			}
			catch
			{
				// The created surface is deleted so a failed group never leaves a surface without
				// material or name.
				if (ts != null)
				{
					Doc.Delete(ts.Id);
					ts = null;
				}
			}
			if (ts != null)
				ts.Pinned = true; //Only pins successfully created topography objects and leaves others
			// Each success overwrites "topoId", so after a terrain import it holds the last
			// surface created.
			if (ts != null)
				t.Metadata["topoId"] = ts.UniqueId;
			return ts;
		}

		private List<XYZ> GetUniquePoints(IList<XYZ> meshVertices)
		{
			//Some vertices are clustered extremely close to each other and Revit will interpret them as identical.
			//If we feed Revit a set of vertices that includes some like that, it will throw an 'invalid input' exception.
			//We need to find out which points are too close to each other and clump them into a single point
			var pointsByCell = new Dictionary<string, List<XYZ>>();
			foreach (var v in meshVertices)
			{
				// The key rounds each coordinate to a whole internal unit, so points in the same
				// unit cell share a list. Example: (1.2, 3.4, 5.0) and (1.4, 3.3, 4.9) both give
				// "1 3 5" and are averaged to (1.3, 3.35, 4.95).
				var k = $"{v.X:f0} {v.Y:f0} {v.Z:f0}";
				if (!pointsByCell.TryGetValue(k, out var list))
				{
					list = new List<XYZ>();
					pointsByCell[k] = list;
				}
				list.Add(v);
			}
			var newVerts = new List<XYZ>();
			foreach (var v in pointsByCell.Values)
			{
				if (v.Count == 1)
					newVerts.Add(v[0]);
				else
				{
					var avg = XYZ.Zero;
					foreach (var p in v)
						avg += p;
					avg /= v.Count;
					newVerts.Add(avg);
				}
			}
			return newVerts;
		}

		/// <summary>
		/// Collects meshes depth first into one list, following nested GeometryInstances. With
		/// extractSolids, each face of a solid with area is triangulated at the coarsest level and
		/// added as a mesh.
		/// </summary>
		private List<Mesh> GetMeshes(GeometryElement ge, List<Mesh> meshes = null, bool extractSolids = false)
		{
			if (meshes == null)
				meshes = new List<Mesh>();
			foreach (GeometryObject o in ge)
			{
				if (o is Mesh m)
					meshes.Add(m);
				if (extractSolids && o is Solid s && s.SurfaceArea > 0)
                {
					foreach (Face f in s.Faces)
						meshes.Add(f.Triangulate(0));
                }
				if (o is GeometryInstance gi)
					GetMeshes(gi.GetInstanceGeometry(), meshes, extractSolids);
			}
			return meshes;
		}

		/// <summary>
		/// Splits a mesh into groups of triangles that share vertex indices and builds one element
		/// per group. Terrain without the custom action tries topography first and uses a
		/// DirectShape when that fails; every other case gives a DirectShape. Returns the
		/// DirectShape ids, which ProcessTask uses for the vegetation filter.
		/// </summary>
		private List<ElementId> ProcessMesh(Mesh m, NkTask t, string prefix, ref int j)
		{
			var veggieIds = new List<ElementId>();
			var faces = new List<int[]>(m.NumTriangles);
			for (int i = 0; i < m.NumTriangles; i++)
			{
				var f = m.get_Triangle(i);
				faces.Add(new[] { (int)f.get_Index(0), (int)f.get_Index(1), (int)f.get_Index(2) });
			}
			var verts = m.Vertices;


			// A triangle joins the first group sharing a vertex, so a triangle touching two groups
			// does not join them yet; the merge loop below does that.
			var groups = new List<FaceGroup>();
			foreach (var f in faces)
			{
				bool added = false;
				foreach (var grp in groups)
				{
					if (grp.Overlaps(f))
					{
						grp.Add(f);
						added = true;
						break;
					}
				}
				if (!added)
					groups.Add(new FaceGroup(f));
			}
			var mergeTime = Stopwatch.StartNew();
			// Merge passes repeat until nothing merges or 30 seconds pass. After the time limit,
			// groups that touch may still be separate.
			while (mergeTime.ElapsedMilliseconds < 30 * 1000 && MergeSubGroups(ref groups))
            { }

			foreach (var grp in groups)
			{
                // The counter goes up for each group, also when topography succeeds, so type names
                // stay unique within the task.
                if (t.Type == TaskType.Terrain && !t.CustomAction)
                {
                    var ts = CreateTopography(grp, verts, t, prefix, ref j);
                    if (ts == null)
                    {
						veggieIds.Add(CreateDirectShape(grp, verts, t, j, prefix));
					}
                }
                else
                    veggieIds.Add(CreateDirectShape(grp, verts, t, j, prefix));
                j++;
			}
			return veggieIds;
		}

		/// <summary>
		/// A set of triangles as vertex index triples plus the union of their indices, used to test
		/// whether a triangle or another group shares a vertex.
		/// </summary>
		private class FaceGroup
		{
			public HashSet<int> Vertices = new HashSet<int>();
			public List<int[]> Faces = new List<int[]>();
            public FaceGroup(int[] f)
			{
				Add(f);
			}
			public void Add(int[] f)
			{
				Faces.Add(f);
				Vertices.UnionWith(f);
			}
			public bool Overlaps(int[] f) => Vertices.Overlaps(f);
			public void Merge(FaceGroup other)
			{
				Vertices.UnionWith(other.Vertices);
				Faces.AddRange(other.Faces);
			}
        }

		/// <summary>
		/// An edge between two vertex indices that ignores direction: (1, 2) equals (2, 1), and the
		/// hash A+B gives both the same value, so a dictionary counts shared edges once.
		/// </summary>
		private struct FGEdge
		{
			public int A;
			public int B;
			public FGEdge(int a, int b)
			{
				A = a;
				B = b;
			}
			public FGEdge Reverse() => new FGEdge(B, A);
			public override bool Equals(object obj)
			{
				if (obj is FGEdge other)
					return (A == other.A && B == other.B) || (A == other.B && B == other.A);
				return false;
			}
			public override int GetHashCode()
			{
				return A.GetHashCode() + B.GetHashCode();
			}
		}

        /// <summary>
        /// Finds the outlines of a set of triangles. Edges used by only one triangle are border
        /// edges; they are chained end to end into sequences. Closed sequences of at least ten
        /// edges are simplified into flat curve loops. loopsArePinched is true when two loops share
        /// a vertex index.
        /// </summary>
        private List<CurveLoop> GetCurveLoops(List<int[]> Faces, IList<XYZ> verts, out bool loopsArePinched)
        {
            var edgeDictionary = new Dictionary<FGEdge, int>();
            foreach (var f in Faces)
            {
                var p1 = f[0];
                var p2 = f[1];
                var p3 = f[2];
                var e1 = new FGEdge(p1, p2);
                var e2 = new FGEdge(p2, p3);
                var e3 = new FGEdge(p3, p1);
                edgeDictionary.TryGetValue(e1, out var cur);
                edgeDictionary[e1] = cur + 1;
                edgeDictionary.TryGetValue(e2, out cur);
                edgeDictionary[e2] = cur + 1;
                edgeDictionary.TryGetValue(e3, out cur);
                edgeDictionary[e3] = cur + 1;
            }
            // An edge counted once belongs to a single triangle and so lies on the outline.
            var borders = edgeDictionary.Where(e => e.Value == 1).Select(e => e.Key).ToArray();
            // The first border edge starts the first sequence.
            var edgeSequences = new List<List<FGEdge>> { new List<FGEdge> { borders[0] } };
            var handledIndices = new HashSet<int> { 0 };
            while (handledIndices.Count < borders.Length)
            {
                bool foundIndices = false;
                int? remainderIndex = null;
                // Each pass attaches at most one edge, at either end of a sequence, reversing it
                // when needed so sequences stay ordered head to tail.
                for (int i = 1; i < borders.Length; i++)
                {
                    if (handledIndices.Contains(i))
                        continue;
                    var test = borders[i];
                    bool foundRoom = false;
                    foreach (var seq in edgeSequences)
                    {
                        var first = seq[0];
                        var last = seq[seq.Count - 1];
                        if (test.A == last.B) //┐
                        {
                            seq.Add(test);
                            foundRoom = true;
                            break;
                        }
                        else if (test.B == last.B) //┘
                        {
                            seq.Add(test.Reverse());
                            foundRoom = true;
                            break;
                        }
                        if (test.A == first.A) //┌
                        {
                            seq.Insert(0, test.Reverse());
                            foundRoom = true;
                            break;
                        }
                        else if (test.B == first.A) //└
                        {
                            seq.Insert(0, test);
                            foundRoom = true;
                            break;
                        }
                    }
                    if (foundRoom)
                    {
                        handledIndices.Add(i);
                        foundIndices = true;
                        break;
                    }
                    else
                    {
                        if (remainderIndex == null)
                            remainderIndex = i;
                    }
                }
                // If no remaining edge fits any sequence, the first one that did not fit starts a
                // new sequence.
                if (!foundIndices)
                {
                    var startInd = remainderIndex.Value;
                    edgeSequences.Add(new List<FGEdge> { borders[startInd] });
                    handledIndices.Add(startInd);
                }
            }
            var cls = new List<CurveLoop>();
			var idLists = new List<List<int>>();
            foreach (var seq in edgeSequences)
            {
                // Open sequences and those under ten edges are dropped as too small or broken to
                // form a loop.
                if (seq[0].A != seq[seq.Count - 1].B || seq.Count < 10)
                    continue;
                var (cl, ids) = GenerateSimplifiedCurveLoop(seq, verts);
                cls.Add(cl);
				idLists.Add(ids);
            }
			loopsArePinched = false;
			// Pairs from Combinations(2) are checked for a shared vertex index; one shared index
			// marks the loops as touching.
			if (cls.Count > 1)
				loopsArePinched = idLists.Combinations(2).Any(c => c[0].Intersect(c[1]).Any());
            return cls;
        }

        /// <summary>
        /// Returns the level whose elevation is closest to 0; throws if the model has no level.
        /// </summary>
        private Level GetBaseLevel()
        {
            var col = new FilteredElementCollector(Doc).OfClass(typeof(Level));
            return col.Cast<Level>().OrderBy(x => Math.Abs(x.Elevation)).First();
        }
        /// <summary>
        /// Returns the first symbol of the family with the given name.
        /// </summary>
        private FamilySymbol GetDebugSymbol(string famName)
        {
            var col = new FilteredElementCollector(Doc).OfClass(typeof(Family));
			var fam = col.Cast<Family>().FirstOrDefault(f => f.Name == famName);
			return Doc.GetElement(fam.GetFamilySymbolIds().First()) as FamilySymbol;

        }
        /// <summary>
        /// Builds a closed curve loop flattened to Z = 0 from an ordered edge chain, reading each
        /// edge's end vertex. Nearly collinear consecutive segments are merged, and points closer
        /// than 0.0328084 internal feet (10 mm) are joined at their midpoint. It returns the loop
        /// and the vertex indices of its corners.
        /// </summary>
        private (CurveLoop,List<int>) GenerateSimplifiedCurveLoop(List<FGEdge> edges, IList<XYZ> verts)
        {
            int prevIndex = edges[0].B;
            var prev = verts[prevIndex];
            var points = new List<XYZ>() { new XYZ(prev.X,prev.Y,0) }; //Use flattened coordinates
            var ids = new List<int>() { prevIndex };
            XYZ vec2D = null;
            for (int i = 1; i < edges.Count; i++)
            {
                int pointIndex = edges[i].B;
                XYZ rawPt = verts[pointIndex];
                var pt = new XYZ(rawPt.X, rawPt.Y, 0); //Use flattened coordinates
                var lastIndex = points.Count - 1;
                var lastPoint = points[lastIndex];
                // The previous direction is taken only once a segment exists and is cleared after
                // a merge, so it is recomputed from the new last two points.
                if (i > 1 && vec2D == null)
                    vec2D = (lastPoint - points[lastIndex - 1]).Normalize();
                var vec = (pt - lastPoint).Normalize();

                // |dot| ≥ 0.99999 means the new segment runs along the previous one, in either
                // direction, so the last point is moved forward instead of adding a corner.
                bool linesAreDouble = i > 1 ? Math.Abs(vec2D.DotProduct(vec)) >= 0.99999 : false;

                if (linesAreDouble)
                {
                    points[lastIndex] = pt;
                    ids[lastIndex] = pointIndex;
                    vec2D = null;
                }
                else if (lastPoint.DistanceTo(pt) < 0.0328084)
                {
                    points[lastIndex] = (pt + lastPoint) / 2;
                    ids[lastIndex] = pointIndex;
                }
                else
                {
                    points.Add(pt);
                    ids.Add(pointIndex);
                }
            }
            //Remove duplicates
			var used = new HashSet<int>();
			var ids2 = new List<int>();
			var points2 = new List<XYZ>();
			// When a vertex index comes back, everything after its first place is cut, which
			// removes the detour so the loop passes that vertex only once.
			for (int i = 0; i < points.Count; i++)
			{
				var id = ids[i];
				if (used.Contains(id))
				{
					//Remove all ids after
					var index = ids2.IndexOf(id) + 1;
					points2.RemoveRange(index, points2.Count - index);
					ids2.RemoveRange(index, ids2.Count - index);
				}
				else
				{
					used.Add(id);
					ids2.Add(id);
					points2.Add(points[i]);
				}
			}
			points = points2;
			ids = ids2;


            // Consecutive points are joined, and a closing line back to the start completes the
            // loop.
            var cl = new CurveLoop();
            for (int i = 1; i < points.Count; i++)
            {
                Line l = Line.CreateBound(points[i - 1], points[i]);
                cl.Append(l);
            }
            cl.Append(Line.CreateBound(points.Last(), points[0]));
            return (cl,ids);
        }

        /// <summary>
        /// One merge pass: each group is folded into the first kept group it shares a vertex with.
        /// Returns true and replaces the list when at least one merge happened, which tells the
        /// caller to run another pass.
        /// </summary>
        private bool MergeSubGroups(ref List<FaceGroup> groups)
        {
            var grpLen = groups.Count;
            if (grpLen == 1)
                return false;
            // The first group is always kept, and later groups can only merge into groups kept
            // before them.
            var grp2 = new List<FaceGroup> { groups[0] };
            for (int j = 1; j < grpLen; j++)
            {
                var nextGrp = groups[j];
                bool merged = false;
                foreach (var g in grp2)
                {
                    if (g.Vertices.Overlaps(nextGrp.Vertices))
                    {
                        merged = true;
                        g.Merge(nextGrp);
                        break;
                    }
                }
                if (!merged)
                    grp2.Add(nextGrp);
            }
            // A smaller count means something merged. An equal count means no two groups touch, or
            // only one group is left.
            if (grp2.Count < grpLen)
            {
                groups = grp2;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the geometry for one triangle group, finds or creates a DirectShapeType named
        /// prefix + task name + "_" + counter, and places one instance of it. Returns the instance
        /// id, which is also tracked for the existing phase.
        /// </summary>
        private ElementId CreateDirectShape(FaceGroup grp, IList<XYZ> verts, NkTask t, int j, string prefix)
        {
			var shapes = new List<GeometryObject>();
			if (t.IsBuildingTask)
			{
				BuildBuildingShape(grp, verts, t, shapes);
			}
			else
				shapes.AddRange(BuildShape(grp, verts, t));
			var typeName = $"{prefix}{t.Name}_{j}";
			// Without a chosen category, Generic Models is used.
			var catId = t.SelectedCategory?.Id ?? new ElementId(BuiltInCategory.OST_GenericModel);
			ElementId typeId = null;
			// An existing type with this name gets the new shape; when its id no longer gives a
			// DirectShapeType, a new type is created and registered under the same name.
			if (DSLib.ContainsType(typeName))
			{
				typeId = DSLib.FindDefinitionType(typeName);
				var dsType = Doc.GetElement(typeId) as DirectShapeType;
				if (dsType == null)
					typeId = null;
				else
					dsType.SetShape(shapes);
			}
			if (typeId == null)
			{
				var dsType = DirectShapeType.Create(Doc, typeName, catId);
				dsType.SetShape(shapes);
				typeId = dsType.Id;
				DSLib.AddDefinitionType(typeName, typeId);
			}
			var ds = DirectShape.CreateElementInstance(Doc, typeId, catId, typeName, Transform.Identity);
			IdsToMoveToExisting.Add(ds.Id);
			ds.SetName(t.Name);

			//Nudge up by 100mm
			if (t.Name == "Veg" || t.Name == "Vann" || t.Name == "Jernbane")
			{
				// 0.328084 internal feet upward, in Z only.
				ElementTransformUtils.MoveElement(Doc, ds.Id, new XYZ(0, 0, 0.328084));
			}
			return ds.Id;
        }

		

		/// <summary>
		/// Builds one connected face set from the group's triangles with the task material, or no
		/// material if none was chosen. The target and fallback are both Mesh, so the result is
		/// mesh geometry.
		/// </summary>
		private IList<GeometryObject> BuildShape(FaceGroup grp, IList<XYZ> verts, NkTask t)
		{
			var builder = new TessellatedShapeBuilder();
			var loop = new List<XYZ>(3);
			builder.OpenConnectedFaceSet(true);
			ElementId matId = t.SelectedMaterial?.Id ?? ElementId.InvalidElementId;
			foreach (var face in grp.Faces)
			{
				loop.Clear();
				loop.AddRange(face.Select(i => verts[i]));
				builder.AddFace(new TessellatedFace(loop, matId));
			}
			builder.CloseConnectedFaceSet();
			builder.Target = TessellatedShapeBuilderTarget.Mesh;
			builder.Fallback = TessellatedShapeBuilderFallback.Mesh;
			builder.Build();
			var result = builder.GetBuildResult();
			return result.GetGeometricalObjects();
		}

		/// <summary>
		/// Sorts the building's triangles into three builders by orientation so walls, roofs and
		/// the rest each get their own material. Builders that got no faces are disposed without
		/// building; the others add their mesh geometry to shapes.
		/// </summary>
		private void BuildBuildingShape(FaceGroup grp, IList<XYZ> verts, NkTask t, List<GeometryObject> shapes)
		{
			var builders = new TessellatedShapeBuilder[] { new TessellatedShapeBuilder(), new TessellatedShapeBuilder(), new TessellatedShapeBuilder() };
			var facesPerBuilder = new int[3];
			var loop = new List<XYZ>(3);
			foreach (var face in grp.Faces)
			{
				loop.Clear();
				loop.AddRange(face.Select(i => verts[i]));
				var matId = EvaluateFace(t, loop, out int dir);
				var builder = builders[dir];
				facesPerBuilder[dir]++;
				// A face set is opened only when a builder gets its first face, so an empty
				// builder is never closed or built.
				if (!builder.IsFaceSetOpen)
					builder.OpenConnectedFaceSet(true);
				builder.AddFace(new TessellatedFace(loop, matId));
			}
			for (int i = 0; i < 3; i++)
			{
				var builder = builders[i];
				int facesCount = facesPerBuilder[i];
				if (facesCount == 0)
				{ builder.Dispose(); continue; }
				builder.CloseConnectedFaceSet();
				builder.Target = TessellatedShapeBuilderTarget.Mesh;
				builder.Fallback = TessellatedShapeBuilderFallback.Mesh;
				builder.Build();
				var result = builder.GetBuildResult();
				shapes.AddRange(result.GetGeometricalObjects());
			}
		}

		/// <summary>
		/// Picks the material and builder index from the triangle normal's angle to vertical.
		/// Example: normal (0, 0.707, 0.707) gives 0.707, neither vertical nor horizontal, so index
		/// 2 and the third subtask. Expects t.Subtasks to hold at least three entries.
		/// </summary>
		private ElementId EvaluateFace(NkTask t, List<XYZ> loop, out int dir)
		{
            dir = 0;
            // The cross product of two edges from the first corner is the face normal; its sign
            // does not matter because the absolute dot product is used.
            var vec = (loop[1] - loop[0]).CrossProduct(loop[2] - loop[0]).Normalize();
			var dp = Math.Abs(XYZ.BasisZ.DotProduct(vec));
			DisplayElem iMat = null;
			// Dot ≤ 0.0001 means the normal is horizontal, so the face is vertical; ≥ 0.9999 means
			// a flat face.
			if (dp <= 0.0001) //Walls
				iMat = t.Subtasks[0].SelectedMaterial;
			else if (dp >= 0.9999) //Roofs
			{
				iMat = t.Subtasks[1].SelectedMaterial;
				dir = 1;
			}
			else //Windows & Doors
			{
				iMat = t.Subtasks[2].SelectedMaterial;
				dir = 2;
			}
			return iMat?.Id ?? ElementId.InvalidElementId;
		}

		/// <summary>
		/// Rebuilds the task list from the archive. The origin file fills the view model's location
		/// fields, and each known entry is extracted and becomes a task. Metric DWGs named with
		/// "objekter_" become subtasks of one "Objekter" parent. Errors are shown in a message box
		/// and leave the list partly filled.
		/// </summary>
		public void ProcessPackage(MainVM vm, string packagePath)
		{
			vm.Tasks.Clear();
			// Example: "Tomt.zip" gives prefix "Tomt_", which goes before every type name and
			// saved file from this import.
			vm.Prefix = Path.GetFileNameWithoutExtension(packagePath) + "_";
			string tmpFolder = Path.GetTempPath();
			try
			{
				using (ZipArchive archive = ZipFile.OpenRead(packagePath))
				{
					var objects = new NkTask("Objekter", "", TaskType.Generic, true);
					foreach (ZipArchiveEntry entry in archive.Entries)
					{
						bool addedToObjects = false;
						string name = entry.Name;
						// Extracted to the temp folder and read there; extraction overwrites any
						// earlier copy.
						if (name == OriginFileName)
						{
							var path = Path.Combine(tmpFolder, name);
							entry.ExtractToFile(path, true);
							(vm.EWNewLoc, vm.NSNewLoc, vm.Lat, vm.Lon, vm.TrueNorth, vm.System, vm.Coordinatesystem) = ProcessOriginFile(path);
						}
						else if (name == AllDataFileName)
						{
							var savePath = Path.Combine(tmpFolder, name);
							entry.ExtractToFile(savePath, true);
							vm.Tasks.Add(new NkTask("2D-kart (FKB)", savePath, TaskType.TwoDee, true) { CustomActionDescription = "Egendefinert handling: Legg til egenskapslinjer i 2D og 3D (Eiendomsgrense)" });
						}
						else if (OrtofotoJpg.IsMatch(name))
						{
							// The photo is saved next to the package, not in temp, because the
							// material bitmap keeps pointing at this path.
							var savePath = Path.Combine(Path.GetDirectoryName(packagePath), vm.Prefix + "Ortofoto.jpg");
							entry.ExtractToFile(savePath, true);
							var t = new NkTask("Ortofoto", savePath, TaskType.Ortofoto, true);
							var g = OrtofotoJpg.Match(name).Groups;
							t.Metadata["scaleX"] = g[1].Value;
							t.Metadata["scaleY"] = g[2].Value;
							vm.Tasks.Add(t);
						}
						else if (name == VegetationFileName)
						{
							var savePath = Path.Combine(tmpFolder, name);
							entry.ExtractToFile(savePath, true);
							var t = new NkTask("Vegetasjon", savePath, TaskType.Vegetation, false);
							vm.Tasks.Add(t);
						}
						else if (!name.Contains("Alle data") && MetricDwg.IsMatch(name))
						{
							var path = Path.Combine(tmpFolder, name);
							// Group 1 of the name pattern sets the task type: "bygning" is a
							// building, names starting "terreng" become terrain named "Terreng",
							// and names starting "objekter_" lose those 9 characters and go into
							// the Objekter group.
							var rawName = MetricDwg.Match(name).Groups[1].Value;
							var tType = TaskType.Generic;
							switch (rawName.ToLower())
							{
								case "bygning":
									tType = TaskType.Building;
									break;
								case string s when s.StartsWith("terreng"):
									rawName = "Terreng";
									tType = TaskType.Terrain;
									break;
								case string s when s.StartsWith("objekter_"):
									rawName = rawName.Substring(9);
									addedToObjects = true;
									break;
								default:
									break;
							}
							var t = new NkTask(rawName, path, tType, false);
							if (tType == TaskType.Building)
							{
								t.FillBuildingTask();
								t.HideMaterial = true;
							}
							if (tType == TaskType.Terrain)
							{
								t.CustomActionDescription = "Egendefinert handling: Generer en statisk DirectShape (raskere, men kan ikke redigeres)";
								t.HideCategory = true;
							}
							// The DWG is extracted after the task is made; a failed extraction
							// throws into the outer catch and ends the scan.
							if (addedToObjects)
								objects.Subtasks.Add(t);
							else
								vm.Tasks.Add(t);
							entry.ExtractToFile(path, true);
						}
					}
					if (objects.Subtasks.Any())
						vm.Tasks.Add(objects);
				}
				// Runs only when the whole archive was read, since an exception skips it.
				vm.PrepareTasks();
			}
			catch (Exception e)
			{
				System.Windows.MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace, "Error");
			}
		}

		/// <summary>
		/// Reads the origin text file line by line, matching lines by their start. Values not found
		/// stay 0 or empty. Numbers are parsed with the invariant culture.
		/// </summary>
		private (double EWLoc, double NSLoc, double Lat, double Lon, double DegOffForTrueNorth, string System, string Coordinatesystem) ProcessOriginFile(string originFilePath)
		{
			double ew = 0, ns = 0, lat = 0, lon = 0, trueNorth = 0;
			string system = "";
			string coordSys = "";
			foreach (var line in File.ReadLines(originFilePath))
			{
				if (line.StartsWith("Globalt nullpunkt nord"))
				{
					// North and east take only the first run of digits and minus signs, so the
					// text after a decimal point is not part of the number.
					var frag = Regex.Match(line, @"[-\d]+").Value;
					double.TryParse(frag, NumberStyles.Any, CultureInfo.InvariantCulture, out ns);
				}
				else if (line.StartsWith("Globalt nullpunkt øst"))
				{
					var frag = Regex.Match(line, @"[-\d]+").Value;
					double.TryParse(frag, NumberStyles.Any, CultureInfo.InvariantCulture, out ew);
				}
				if (line.StartsWith("Global lat"))
				{
					var frag = Regex.Match(line, @"[-\d.]+").Value;
					double.TryParse(frag, NumberStyles.Any, CultureInfo.InvariantCulture, out lat);
				}
				else if (line.StartsWith("Global lon"))
				{
					var frag = Regex.Match(line, @"[-\d.]+").Value;
					double.TryParse(frag, NumberStyles.Any, CultureInfo.InvariantCulture, out lon);
				}
				else if (line.StartsWith("Meridiankonvergens"))
				{
					var frag = Regex.Match(line, @"[-\d.]+").Value;
					// The meridian convergence in degrees becomes a true-north angle in radians:
					// 1.5 gives (90 − 1.5)/180·π ≈ 1.545.
					if (double.TryParse(frag, NumberStyles.Any, CultureInfo.InvariantCulture, out var degConv))
					{
						trueNorth = ((90 - degConv) / 180) * Math.PI;
					}
				}
				else if (line.StartsWith("Kartprojeksjon") || line.StartsWith("Sone"))
				{
					// Map projection and zone lines are joined with a space, so "Kartprojeksjon:
					// UTM" and "Sone: 32" give "UTM 32".
					var colon = line.IndexOf(':') + 1;
					var remainder = line.Substring(colon, line.Length - colon).Trim();
					if (!string.IsNullOrWhiteSpace(system))
						system += " ";
					system += remainder;
				}
				else if (line.StartsWith("Koordinatsystem"))
				{
					var colon = line.IndexOf(':') + 1;
					var remainder = line.Substring(colon).Trim();
					coordSys = remainder;
				}
			}
			return (ew,ns,lat,lon,trueNorth,system,coordSys);
		}

		/// <summary>
		/// Saves the active location, writes latitude and longitude in radians to the site, and
		/// activates a shared location whose origin sits at the package's east and north values.
		/// Reuses the location if one with this name already exists.
		/// </summary>
		private void SetSiteCoordinates(MainVM vm)
		{
            ProjectLocation customSiteLocation = null;
            foreach (ProjectLocation loc in Doc.ProjectLocations)
            {
                if (loc.Name == NkSiteName)
                {
                    customSiteLocation = loc;
                    break;
                }
            }
            // Must be read before the active location changes; RestoreSiteCoordinates switches
            // back to it.
            OriginalLoc = Doc.ActiveProjectLocation;
            var s = Doc.ActiveProjectLocation.GetSiteLocation();
            s.Latitude = vm.Lat / 180 * Math.PI;
            s.Longitude = vm.Lon / 180 * Math.PI;
            if (customSiteLocation == null)
                customSiteLocation = ProjectLocation.Create(Doc, s.Id, NkSiteName);
            // Metres from the origin file are converted to internal units, so the project origin
            // gets those shared coordinates.
            double ewRev = CompUnits.ConvertToInternalFromMeters(vm.EWNewLoc);
            double nsRev = CompUnits.ConvertToInternalFromMeters(vm.NSNewLoc);
			MoveVec = new XYZ(ewRev, nsRev, 0);
            // The project internal origin is placed at (east, north) with no elevation or
            // rotation.
            customSiteLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(ewRev, nsRev, 0, 0));

            Doc.ActiveProjectLocation = customSiteLocation;
        }

		/// <summary>
		/// Creates or reuses a location named by ExportSiteName at the project origin, with no
		/// offset and rotated by the true-north angle. Site latitude and longitude are updated in
		/// the same way as SetSiteCoordinates.
		/// </summary>
		private void AddExportSiteCoordinates(MainVM vm)
		{
			ProjectLocation expSiteLocation = null;
			foreach (ProjectLocation loc in Doc.ProjectLocations)
			{
				if (loc.Name == ExportSiteName)
				{
					expSiteLocation = loc;
					break;
				}
			}
			var s = Doc.ActiveProjectLocation.GetSiteLocation();
			s.Latitude = vm.Lat / 180 * Math.PI;
			s.Longitude = vm.Lon / 180 * Math.PI;
			if (expSiteLocation == null)
				expSiteLocation = ProjectLocation.Create(Doc, s.Id, ExportSiteName);
			expSiteLocation.SetProjectPosition(XYZ.Zero, new ProjectPosition(0, 0, 0, vm.TrueNorth));
		}

		/// <summary>
		/// Loads name + ".rfa" from the add-in's own folder into hostDoc. Returns null when the
		/// file is missing or the document cannot load families.
		/// </summary>
		public static Family LoadFamily(Document hostDoc, string name)
		{
			var addinPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
			var addinDir = System.IO.Path.GetDirectoryName(addinPath);
			var path = System.IO.Path.Combine(addinDir, name + ".rfa");
			if (!System.IO.File.Exists(path) || !Family.CanLoadFamilies(hostDoc))
			{
				return null;
			}
			Document famDoc = null;
			try
			{
				// The family file is opened as a separate document and closed without saving in
				// finally, even when loading throws.
				famDoc = hostDoc.Application.OpenDocumentFile(path);
				return famDoc.LoadFamily(hostDoc);
			}
			finally
			{
				if (famDoc != null)
				{
					famDoc.Close(false);
				}
			}
		}

		/// <summary>
		/// Returns the first family whose name matches exactly, and loads it from disk only when
		/// the model has none.
		/// </summary>
		public static Family GetFamily(Document hostDoc, string name)
		{
			var col = new FilteredElementCollector(hostDoc).OfClass(typeof(Family));
			foreach (Element ele in col)
			{
				if (ele.Name == name)
				{
					return ele as Family;
				}
			}
			return LoadFamily(hostDoc, name);
		}
	}
}
