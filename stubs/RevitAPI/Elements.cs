// Stand-in for Revit's API (RevitAPI.dll): the kinds of element that AltaTro creates and reads.
// Plain behaviour written from AltaTro's calls: it keeps what the add-in gives it and hands it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        public double Elevation { get; private set; }
        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation)
        {
            document.CheckModifiable();
            var level = document.Add(new Level { Elevation = elevation }, BuiltInCategory.OST_Levels);
            level.AddParameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY, "Building Story", StorageType.Integer, 1);
            return level;
        }
    }

    public enum ViewFamily { ThreeDimensional, FloorPlan }
    public enum ViewType { ThreeD, FloorPlan }
    public enum DisplayStyle { Wireframe, HLR, Shading, ShadingWithEdges }
    public enum TemporaryViewMode { TemporaryHideIsolate }
    public enum PlanViewPlane { TopClipPlane, CutPlane, BottomClipPlane, ViewDepthPlane }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public class ViewDisplayModel
    {
        public bool SmoothEdges { get; set; }
    }

    public class View : Element
    {
        private List<ElementId> isolated;
        private ViewDisplayModel displayModel = new ViewDisplayModel();
        internal readonly HashSet<ElementId> HiddenIds = new HashSet<ElementId>();
        public ViewType ViewType { get; internal set; }
        /// <summary>
        /// Always false here, unlike Revit, where a view template reports true; no view this stub
        /// creates can be a template.
        /// </summary>
        public bool IsTemplate => false;
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;

        internal T Setup<T>(Document document, ElementId typeId, ViewType viewType) where T : View
        {
            document.CheckModifiable();
            document.Add(this, BuiltInCategory.OST_Views);
            TypeId = typeId;
            ViewType = viewType;
            AddParameter(BuiltInParameter.VIEW_PHASE, "Phase", StorageType.ElementId, document.Phases.Size > 0 ? document.Phases[document.Phases.Size - 1].Id : ElementId.InvalidElementId);
            AddParameter(BuiltInParameter.VIEW_PHASE_FILTER, "Phase Filter", StorageType.ElementId, ElementId.InvalidElementId);
            return (T)this;
        }

        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => isolated != null;
        public void DisableTemporaryViewMode(TemporaryViewMode mode) { isolated = null; }
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) { isolated = elementIds.ToList(); }

        public void ConvertTemporaryHideIsolateToPermanent()
        {
            Document.CheckModifiable();
            if (isolated == null)
                return;
            foreach (var e in new FilteredElementCollector(Document, Id).ToElementIds().Except(isolated))
                HiddenIds.Add(e);
            isolated = null;
        }

        public ViewDisplayModel GetViewDisplayModel() => new ViewDisplayModel { SmoothEdges = displayModel.SmoothEdges };
        public void SetViewDisplayModel(ViewDisplayModel model) { displayModel = model; }
    }

    public class View3D : View
    {
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId) =>
            new View3D { Name = "3D View" }.Setup<View3D>(document, viewFamilyTypeId, ViewType.ThreeD);
    }

    public class PlanViewRange
    {
        internal readonly Dictionary<PlanViewPlane, double> Offsets = new Dictionary<PlanViewPlane, double>();
        public void SetOffset(PlanViewPlane plane, double offset) { Offsets[plane] = offset; }
    }

    public class ViewPlan : View
    {
        private PlanViewRange range = new PlanViewRange();
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var view = new ViewPlan { Name = document.GetElement(levelId).Name };
            return view.Setup<ViewPlan>(document, viewFamilyTypeId, ViewType.FloorPlan);
        }

        public PlanViewRange GetViewRange()
        {
            var copy = new PlanViewRange();
            foreach (var o in range.Offsets)
                copy.SetOffset(o.Key, o.Value);
            return copy;
        }

        public void SetViewRange(PlanViewRange newViewRange) { range = newViewRange; }
    }

    public class Color
    {
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    }

    public class Material : Element
    {
        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;

        public static ElementId Create(Document document, string name)
        {
            document.CheckModifiable();
            if (new FilteredElementCollector(document).OfClass(typeof(Material)).Any(m => m.Name == name))
                throw new ArgumentException("The name is already in use for a material.");
            return document.Add(new Material { Name = name }, BuiltInCategory.OST_Materials).Id;
        }
    }

    public class AppearanceAssetElement : Element
    {
        internal Asset Asset;
        public Asset GetRenderingAsset() => Asset;

        public static AppearanceAssetElement Create(Document document, string name, Asset asset)
        {
            document.CheckModifiable();
            return document.Add(new AppearanceAssetElement { Name = name, Asset = asset.Copy() });
        }
    }

    public class DirectShapeType : ElementType
    {
        internal List<GeometryObject> Shape = new List<GeometryObject>();

        public static DirectShapeType Create(Document document, string name, ElementId categoryId)
        {
            document.CheckModifiable();
            var type = document.Add(new DirectShapeType { Name = name });
            type.Category = document.Settings.Categories.FirstOrDefault(c => c.Id == categoryId);
            return type;
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Document.CheckModifiable();
            Shape = shape.ToList();
        }
    }

    public class DirectShape : Element
    {
        internal Transform Transform = Transform.Identity;

        public static bool IsValidCategoryId(ElementId categoryId, Document document) =>
            document.Settings.Categories.Any(c => c.Id == categoryId && c.CategoryType == CategoryType.Model);

        public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string definitionId, Transform trf)
        {
            document.CheckModifiable();
            if (!(document.GetElement(typeId) is DirectShapeType) || !IsValidCategoryId(categoryId, document))
                throw new ArgumentException("The type or category is not valid for a DirectShape.");
            var ds = document.Add(new DirectShape { Name = definitionId, Transform = trf });
            ds.TypeId = typeId;
            ds.Category = document.Settings.Categories.First(c => c.Id == categoryId);
            return ds;
        }

        public void SetName(string name) { Name = name; }

        /// <summary>One instance of the type's shape.</summary>
        public override GeometryElement get_Geometry(Options options)
        {
            var type = (DirectShapeType)Document.GetElement(TypeId);
            return new GeometryElement(new[] { new GeometryInstance(new GeometryElement(type.Shape)) });
        }
    }

    public class DirectShapeLibrary
    {
        private readonly Document doc;
        private DirectShapeLibrary(Document doc) { this.doc = doc; }
        public static DirectShapeLibrary GetDirectShapeLibrary(Document document) => new DirectShapeLibrary(document);
        public bool ContainsType(string definitionId) => doc.DirectShapeTypes.ContainsKey(definitionId);
        public ElementId FindDefinitionType(string definitionId) =>
            doc.DirectShapeTypes.TryGetValue(definitionId, out var id) ? id : ElementId.InvalidElementId;
        public void AddDefinitionType(string definitionId, ElementId typeId) { doc.DirectShapeTypes[definitionId] = typeId; }
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// Only DirectShape elements move here; other elements stay where they are, unlike Revit,
        /// which moves any movable element.
        /// </summary>
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            document.CheckModifiable();
            if (document.GetElement(elementId) is DirectShape ds)
                ds.Transform = new Transform { Origin = ds.Transform.Origin + translation };
        }
    }

    public class Family : Element
    {
        internal readonly HashSet<ElementId> SymbolIds = new HashSet<ElementId>();
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(SymbolIds);
        public static bool CanLoadFamilies(Document document) => !document.IsFamilyDocument;
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; internal set; }
        public bool IsActive { get; private set; }

        public void Activate()
        {
            Document.CheckModifiable();
            IsActive = true;
        }
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; internal set; }
        internal GeometryObject Location;
    }

    public class SelectionFilterElement : Element
    {
        private readonly HashSet<ElementId> ids = new HashSet<ElementId>();

        public static SelectionFilterElement Create(Document document, string name)
        {
            document.CheckModifiable();
            return document.Add(new SelectionFilterElement { Name = name });
        }

        public void Clear() { ids.Clear(); }
        public void AddSet(ICollection<ElementId> elementIds) { ids.UnionWith(elementIds); }
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; internal set; }
    }

    public class ProjectPosition
    {
        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
        public double Angle { get; }

        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest;
            NorthSouth = northSouth;
            Elevation = elevation;
            Angle = angle;
        }
    }

    public class SiteLocation : Element
    {
        internal string GeoCoordinateSystem = "";
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        /// <summary>Takes an "AUTHORITY:code" key, or a WKT definition.</summary>
        public void SetGeoCoordinateSystem(string coordSystem)
        {
            var text = coordSystem?.Trim() ?? "";
            bool isKey = System.Text.RegularExpressions.Regex.IsMatch(text, @"^[A-Za-z]+:\d+$");
            if (!isKey && !text.StartsWith("PROJCS[") && !text.StartsWith("GEOGCS["))
                throw new ArgumentException("The coordinate system is not recognized.");
            GeoCoordinateSystem = text;
        }
    }

    /// <summary>A named shared position of the project: where the internal origin stands.</summary>
    public class ProjectLocation : Element
    {
        private ElementId siteId;
        private ProjectPosition position = new ProjectPosition(0, 0, 0, 0);

        public static ProjectLocation Create(Document document, ElementId siteLocationId, string name)
        {
            document.CheckModifiable();
            if (document.ProjectLocations.List.Any(l => l.Name == name))
                throw new ArgumentException("The name is already in use.");
            var loc = document.Add(new ProjectLocation { Name = name, siteId = siteLocationId });
            document.ProjectLocations.List.Add(loc);
            return loc;
        }

        public SiteLocation GetSiteLocation() => (SiteLocation)Document.GetElement(siteId);

        /// <summary>The position of a point of the project: the origin's, moved and turned.</summary>
        public ProjectPosition GetProjectPosition(XYZ point)
        {
            double cos = Math.Cos(position.Angle), sin = Math.Sin(position.Angle);
            return new ProjectPosition(position.EastWest + point.X * cos - point.Y * sin,
                position.NorthSouth + point.X * sin + point.Y * cos, position.Elevation + point.Z, position.Angle);
        }

        public void SetProjectPosition(XYZ point, ProjectPosition newPosition)
        {
            Document.CheckModifiable();
            double cos = Math.Cos(newPosition.Angle), sin = Math.Sin(newPosition.Angle);
            position = new ProjectPosition(newPosition.EastWest - (point.X * cos - point.Y * sin),
                newPosition.NorthSouth - (point.X * sin + point.Y * cos), newPosition.Elevation - point.Z, newPosition.Angle);
        }
    }

    public enum ImportPlacement { Origin, Centered, Shared }
    public enum ImportUnit { Default, Foot, Meter }

    public class DWGImportOptions
    {
        public bool AutoCorrectAlmostVHLines { get; set; } = true;
        public ImportPlacement Placement { get; set; } = ImportPlacement.Centered;
        public ImportUnit Unit { get; set; }
        public bool ThisViewOnly { get; set; }

        public DWGImportOptions() { }

        public DWGImportOptions(DWGImportOptions other)
        {
            AutoCorrectAlmostVHLines = other.AutoCorrectAlmostVHLines;
            Placement = other.Placement;
            Unit = other.Unit;
            ThisViewOnly = other.ThisViewOnly;
        }
    }

    public class SKPImportOptions
    {
        public ImportPlacement Placement { get; set; } = ImportPlacement.Centered;
        public ImportUnit Unit { get; set; }
    }

    public class CADLinkType : ElementType { }

    /// <summary>A linked CAD file. Reading CAD formats is Revit's work: the stand-in's link holds no geometry.</summary>
    public class ImportInstance : Element
    {
        public override GeometryElement get_Geometry(Options options) => new GeometryElement(new GeometryObject[0]);
    }

    public partial class Document
    {
        /// <summary>
        /// Both Link overloads end here. The file only has to exist, and the options and view are
        /// ignored, so placement, units and view-only settings never change the link. Revit, by
        /// contrast, reads the CAD file and places its geometry as the options say.
        /// </summary>
        private ElementId AddLink(string file, View view)
        {
            CheckModifiable();
            if (!File.Exists(file))
                throw new ArgumentException("The file does not exist.", nameof(file));
            var type = Add(new CADLinkType { Name = Path.GetFileName(file) });
            var instance = Add(new ImportInstance { Name = type.Name });
            instance.TypeId = type.Id;
            return instance.Id;
        }

        public bool Link(string file, DWGImportOptions options, View pDBView, out ElementId elementId)
        {
            elementId = AddLink(file, pDBView);
            return true;
        }

        public ElementId Link(string file, SKPImportOptions options, View pDBView) => AddLink(file, pDBView);
    }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack }

    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public Guid Guid { get; }
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public bool Equals(FailureDefinitionId other) => !(other is null) && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public static class BuiltInFailures
    {
        public static class InaccurateFailures
        {
            /// <summary>
            /// Each id gets a fresh random GUID when the class is first used, so the values differ
            /// from run to run, unlike Revit's built-in failures, whose GUIDs are fixed.
            /// Comparisons still hold within one run because the same instances are handed out each
            /// time.
            /// </summary>
            public static FailureDefinitionId InaccurateLine { get; } = new FailureDefinitionId(Guid.NewGuid());
            public static FailureDefinitionId InaccurateSketchLine { get; } = new FailureDefinitionId(Guid.NewGuid());
            public static FailureDefinitionId InaccurateCurveBasedFamily { get; } = new FailureDefinitionId(Guid.NewGuid());
        }
    }

    public class FailureMessageAccessor
    {
        private readonly FailureDefinitionId id;
        public FailureMessageAccessor(FailureDefinitionId id) { this.id = id; }
        public FailureDefinitionId GetFailureDefinitionId() => id;
    }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages;
        public FailuresAccessor(IEnumerable<FailureMessageAccessor> messages) { this.messages = messages.ToList(); }
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
        public void DeleteWarning(FailureMessageAccessor failure) { messages.Remove(failure); }
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class TopographySurface : Element
    {
        private Mesh mesh;
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

        public static TopographySurface Create(Document document, IList<XYZ> points, IList<PolymeshFacet> facets)
        {
            document.CheckModifiable();
            if (points.Count < 3)
                throw new ArgumentException("A topography surface needs at least three points.");
            var ts = document.Add(new TopographySurface(), BuiltInCategory.OST_Topography);
            ts.AddParameter(BuiltInParameter.ALL_MODEL_TYPE_NAME, "Type Name", StorageType.String, "");
            ts.mesh = new Mesh(points.ToList(), facets.Select(f => new[] { f.V1, f.V2, f.V3 }).ToList(), ElementId.InvalidElementId);
            return ts;
        }

        /// <summary>Revit triangulates the points itself; the stand-in keeps them without faces.</summary>
        public static TopographySurface Create(Document document, IList<XYZ> points) =>
            Create(document, points, new PolymeshFacet[0]);

        public override GeometryElement get_Geometry(Options options) => new GeometryElement(new[] { mesh });
    }
}
