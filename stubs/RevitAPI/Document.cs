// Stand-in for Revit's API (RevitAPI.dll): documents, elements, parameters and transactions.
// Plain behaviour written from AltaTro's calls: it keeps what the add-in gives it and hands it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        /// <summary>
        /// These values run on from -2000001 in declaration order, so they do not match Revit's
        /// numbers (Revit gives OST_Walls -2000011).
        /// </summary>
        OST_GenericModel = -2000001, OST_Topography, OST_Site, OST_Planting, OST_Walls, OST_Floors, OST_Roofs,
        OST_Doors, OST_Windows, OST_Levels, OST_ProjectInformation, OST_Materials, OST_Views,
    }

    /// <summary>
    /// Like the categories, these members carry stub-numbered values, not Revit's.
    /// </summary>
    public enum BuiltInParameter { INVALID = -1, ALL_MODEL_TYPE_NAME, PROJECT_ADDRESS, LEVEL_IS_BUILDING_STORY, VIEW_PHASE, VIEW_PHASE_FILTER }
    public enum BuiltInParameterGroup { INVALID = -1, PG_DATA }
    public enum StorageType { None, Integer, Double, String, ElementId }
    public enum CategoryType { Model, Annotation, Internal }

    public class ElementId : IEquatable<ElementId>
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1L);
        public long Value { get; }
        public ElementId(long id) { Value = id; }
        public ElementId(BuiltInCategory category) : this((long)category) { }
        public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override string ToString() => Value.ToString();
    }

    public class Element
    {
        internal readonly Dictionary<BuiltInParameter, Parameter> BuiltIns = new Dictionary<BuiltInParameter, Parameter>();
        internal readonly Dictionary<Guid, Parameter> Shared = new Dictionary<Guid, Parameter>();
        internal ElementId TypeId = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; internal set; }
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public bool Pinned { get; set; }

        public ElementId GetTypeId() => TypeId;

        internal Parameter AddParameter(BuiltInParameter bip, string name, StorageType type, object value)
        {
            var p = new Parameter(this, new Definition(name, null), type, value);
            BuiltIns[bip] = p;
            return p;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            BuiltIns.TryGetValue(parameterId, out var p) ? p : null;

        /// <summary>A shared parameter is on the element once it is bound to the element's category.</summary>
        public Parameter get_Parameter(Guid guid)
        {
            if (Shared.TryGetValue(guid, out var p))
                return p;
            var def = Document?.ParameterBindings.BoundTo(this).FirstOrDefault(d => d.GUID == guid);
            if (def == null)
                return null;
            var type = def.DataType == SpecTypeId.String.Text ? StorageType.String
                : def.DataType == SpecTypeId.Boolean.YesNo ? StorageType.Integer : StorageType.Double;
            return Shared[guid] = new Parameter(this, def, type, null);
        }

        public Parameter LookupParameter(string name)
        {
            var p = BuiltIns.Values.FirstOrDefault(b => b.Definition.Name == name);
            if (p != null || Document == null)
                return p;
            var def = Document.ParameterBindings.BoundTo(this).FirstOrDefault(d => d.Name == name);
            return def == null ? null : get_Parameter(def.GUID);
        }

        public virtual GeometryElement get_Geometry(Options options) => null;

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference.GeometryObject;

        /// <summary>
        /// The view argument is ignored. The box spans every point of the element's default-options
        /// geometry and is null when there is none.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var points = GeometryElement.Points(get_Geometry(new Options())).ToList();
            if (points.Count == 0)
                return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)),
            };
        }
    }

    public class ElementType : Element { }

    public class Definition
    {
        public string Name { get; }
        internal ForgeTypeId DataType;
        internal Guid GUID;
        internal Definition(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid) : base(name, dataType) { GUID = guid; }
    }

    public class Parameter
    {
        private readonly Element owner;
        private readonly StorageType storage;
        private object value;
        public Definition Definition { get; }

        internal Parameter(Element owner, Definition definition, StorageType storage, object value)
        {
            this.owner = owner;
            Definition = definition;
            this.storage = storage;
            this.value = value;
        }

        private bool Store(StorageType type, object v)
        {
            if (type != storage)
                return false;
            owner.Document?.CheckModifiable();
            value = v;
            return true;
        }

        public bool Set(string v) => Store(StorageType.String, v);
        public bool Set(double v) => Store(StorageType.Double, v);
        public bool Set(int v) => Store(StorageType.Integer, v);
        public bool Set(ElementId v) => Store(StorageType.ElementId, v);
        public string AsString() => storage == StorageType.String ? (string)value : null;
        public double AsDouble() => value is double d ? d : 0;
        public int AsInteger() => value is int i ? i : 0;
        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;
    }

    public class Category
    {
        public string Name { get; }
        public ElementId Id { get; }
        public CategoryType CategoryType { get; }

        internal Category(BuiltInCategory bic, string name, CategoryType type)
        {
            Id = new ElementId(bic);
            Name = name;
            CategoryType = type;
        }

        public static Category GetCategory(Document doc, BuiltInCategory categoryId) =>
            doc.Settings.Categories.FirstOrDefault(c => c.Id == new ElementId(categoryId));
    }

    public class Categories : IEnumerable<Category>
    {
        internal readonly List<Category> List = new List<Category>();
        public IEnumerator<Category> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class ProjectInfo : Element { }

    public class ElementSet : IEnumerable
    {
        private readonly List<Element> list = new List<Element>();
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class Phase : Element { }

    public class PhaseArray : IEnumerable
    {
        internal readonly List<Phase> List = new List<Phase>();
        public int Size => List.Count;
        public Phase this[int index] => List[index];
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public class ProjectLocationSet : IEnumerable
    {
        internal readonly List<ProjectLocation> List = new List<ProjectLocation>();
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public class ModelPath { }

    public static class ModelPathUtils
    {
        /// <summary>
        /// Always gives an empty string, where Revit gives the path as the user sees it.
        /// </summary>
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => "";
    }

    public partial class Document
    {
        private readonly Dictionary<long, Element> elements = new Dictionary<long, Element>();
        private long nextId = 1;
        internal int OpenTransactions;
        internal readonly List<ElementId> SelectedIds = new List<ElementId>();

        public Application Application { get; }
        public bool IsFamilyDocument { get; }
        /// <summary>
        /// Fixed to false, and GetWorksharingCentralModelPath gives null, so every document here
        /// looks local and not workshared.
        /// </summary>
        public bool IsWorkshared => false;
        public bool IsModelInCloud => false;
        public string PathName { get; internal set; } = "";
        public string Title { get; internal set; }
        public Settings Settings { get; } = new Settings();
        public ProjectInfo ProjectInformation { get; }
        public PhaseArray Phases { get; } = new PhaseArray();
        public ProjectLocationSet ProjectLocations { get; } = new ProjectLocationSet();
        public ProjectLocation ActiveProjectLocation { get; set; }
        public View ActiveView { get; internal set; }
        public BindingMap ParameterBindings { get; }
        public Creation.Document Create { get; }
        internal readonly Dictionary<string, ElementId> DirectShapeTypes = new Dictionary<string, ElementId>();

        internal Document(Application app, string title, bool isFamily)
        {
            Application = app;
            Title = title;
            IsFamilyDocument = isFamily;
            ParameterBindings = new BindingMap(this);
            Create = new Creation.Document(this);
            ProjectInformation = Add(new ProjectInfo { Name = "Project Information" }, BuiltInCategory.OST_ProjectInformation);
            ProjectInformation.AddParameter(BuiltInParameter.PROJECT_ADDRESS, "Project Address", StorageType.String, "");
        }

        /// <summary>What a new project has that the add-in looks up.</summary>
        internal void FillNewProject()
        {
            void Cat(BuiltInCategory bic, string name, CategoryType type = CategoryType.Model) =>
                Settings.Categories.List.Add(new Category(bic, name, type));
            Cat(BuiltInCategory.OST_GenericModel, "Generic Models");
            Cat(BuiltInCategory.OST_Topography, "Topography");
            Cat(BuiltInCategory.OST_Site, "Site");
            Cat(BuiltInCategory.OST_Planting, "Planting");
            Cat(BuiltInCategory.OST_Walls, "Walls");
            Cat(BuiltInCategory.OST_Floors, "Floors");
            Cat(BuiltInCategory.OST_Roofs, "Roofs");
            Cat(BuiltInCategory.OST_Doors, "Doors");
            Cat(BuiltInCategory.OST_Windows, "Windows");
            Cat(BuiltInCategory.OST_Levels, "Levels", CategoryType.Annotation);
            Cat(BuiltInCategory.OST_ProjectInformation, "Project Information", CategoryType.Internal);
            Cat(BuiltInCategory.OST_Materials, "Materials", CategoryType.Internal);
            ProjectInformation.Category = Category.GetCategory(this, BuiltInCategory.OST_ProjectInformation);

            foreach (var name in new[] { "Existing", "New Construction" })
                Phases.List.Add(Add(new Phase { Name = name }));
            Level.Create(this, 0).Name = "Level 1";
            Level.Create(this, 4 / 0.3048).Name = "Level 2";
            var type3D = Add(new ViewFamilyType { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional });
            Add(new ViewFamilyType { Name = "Floor Plan", ViewFamily = ViewFamily.FloorPlan });
            var view = View3D.CreateIsometric(this, type3D.Id);
            view.Name = "{3D}";
            ActiveView = view;

            foreach (var name in new[] { "Analytical Panels", "Default", "Glass" })
            {
                var asset = new Asset(name);
                asset.Add(new AssetPropertyDoubleArray4d("generic_diffuse"));
                asset.Add(new AssetPropertyDouble("generic_transparency"));
                var material = (Material)GetElement(Material.Create(this, name));
                material.AppearanceAssetId = AppearanceAssetElement.Create(this, name, asset).Id;
            }
            var site = Add(new SiteLocation { Name = "Internal" });
            var location = ProjectLocation.Create(this, site.Id, "Internal");
            ActiveProjectLocation = location;
        }

        internal T Add<T>(T element, BuiltInCategory category = BuiltInCategory.INVALID) where T : Element
        {
            element.Document = this;
            element.Id = new ElementId(nextId++);
            // UniqueId here is a bare GUID, unlike Revit's, which appends the element id in hex to
            // a GUID.
            element.UniqueId = Guid.NewGuid().ToString();
            if (category != BuiltInCategory.INVALID)
                element.Category = Category.GetCategory(this, category);
            elements[element.Id.Value] = element;
            return element;
        }

        internal IEnumerable<Element> Elements => elements.Values;

        /// <summary>Revit refuses changes outside an open transaction.</summary>
        internal void CheckModifiable()
        {
            if (OpenTransactions == 0)
                throw new Exceptions.ModificationOutsideTransactionException();
        }

        public Element GetElement(ElementId id) =>
            id != null && elements.TryGetValue(id.Value, out var e) ? e : null;

        public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            CheckModifiable();
            var deleted = new List<ElementId>();
            if (!elements.Remove(elementId.Value))
                throw new ArgumentException("The element does not exist in the document.");
            deleted.Add(elementId);
            // Deleting a type deletes its instances.
            foreach (var dependent in elements.Values.Where(e => e.TypeId == elementId).ToList())
                deleted.AddRange(Delete(dependent.Id));
            return deleted;
        }

        /// <summary>
        /// Adds one family with one symbol, both named after this document's title. There is no
        /// check that this is a family document, which Revit requires.
        /// </summary>
        public Family LoadFamily(Document targetDocument)
        {
            var family = targetDocument.Add(new Family { Name = Title });
            var symbol = targetDocument.Add(new FamilySymbol { Name = Title, Family = family });
            family.SymbolIds.Add(symbol.Id);
            return family;
        }

        /// <summary>
        /// Saves nothing, ignores saveModified and leaves the document and its elements in place,
        /// where Revit closes the document and saves it when asked.
        /// </summary>
        public bool Close(bool saveModified) => true;

        public ModelPath GetWorksharingCentralModelPath() => null;
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

    public class FailureHandlingOptions
    {
        internal IFailuresPreprocessor Preprocessor;
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }
    }

    /// <summary>Keeps its status only: the stand-in has no undo.</summary>
    public class Transaction : IDisposable
    {
        private readonly Document doc;
        private FailureHandlingOptions failureOptions = new FailureHandlingOptions();
        public TransactionStatus Status { get; private set; }

        public Transaction(Document document, string name)
        {
            doc = document;
        }

        public TransactionStatus Start()
        {
            if (Status == TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has already been started.");
            // Open transactions are only counted, so a second one may start while another is open
            // on the same document, which Revit refuses.
            doc.OpenTransactions++;
            return Status = TransactionStatus.Started;
        }

        private TransactionStatus End(TransactionStatus status)
        {
            if (Status != TransactionStatus.Started)
                throw new InvalidOperationException("The transaction has not been started.");
            doc.OpenTransactions--;
            return Status = status;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        public FailureHandlingOptions GetFailureHandlingOptions() => failureOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { failureOptions = options; }

        public void Dispose()
        {
            if (Status == TransactionStatus.Started)
                RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        private readonly Document doc;
        public TransactionStatus Status { get; private set; }
        public TransactionGroup(Document document, string name) { doc = document; }
        /// <summary>
        /// Start and Assimilate only set Status, with no check of the current status and no effect
        /// on whether changes are allowed. Revit throws when a group that was not started is
        /// assimilated.
        /// </summary>
        public TransactionStatus Start() => Status = TransactionStatus.Started;
        public TransactionStatus Assimilate() => Status = TransactionStatus.Committed;

        public void Dispose()
        {
            if (Status == TransactionStatus.Started)
                Status = TransactionStatus.RolledBack;
        }
    }

    public class ElementClassFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        public bool PassesFilter(Document document, ElementId elementId) => type.IsInstanceOfType(document.GetElement(elementId));
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> items;

        public FilteredElementCollector(Document document) { items = document.Elements.ToList(); }

        /// <summary>Elements that the view shows: those it does not hide.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = (View)document.GetElement(viewId);
            // Only views and elements listed in the view's HiddenIds are left out. Revit also
            // applies the view's category visibility and extents.
            items = document.Elements.Where(e => !(e is View) && !view.HiddenIds.Contains(e.Id)).ToList();
        }

        public FilteredElementCollector OfClass(Type type)
        {
            items = items.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            var id = new ElementId(category);
            items = items.Where(e => e.Category?.Id == id);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            items = items.Where(e => !(e is ElementType));
            return this;
        }

        /// <summary>
        /// A collector with no filter gives every element here, while Revit refuses to return
        /// elements from a collector that has no filter applied.
        /// </summary>
        public IList<Element> ToElements() => items.ToList();
        public ICollection<ElementId> ToElementIds() => items.Select(e => e.Id).ToList();
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Structure;

    public class Document
    {
        private readonly DB.Document doc;
        internal Document(DB.Document doc) { this.doc = doc; }

        private FamilyInstance Place(FamilySymbol symbol, GeometryObject location)
        {
            doc.CheckModifiable();
            if (!symbol.IsActive)
                throw new InvalidOperationException("The family symbol is not active.");
            var instance = doc.Add(new FamilyInstance { Name = symbol.Name, Symbol = symbol, Location = location });
            instance.Category = symbol.Category;
            instance.TypeId = symbol.Id;
            return instance;
        }

        /// <summary>
        /// The level argument is ignored, and the instance is placed only by the line.
        /// </summary>
        public FamilyInstance NewFamilyInstance(Line line, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(symbol, line);

        /// <summary>
        /// specView is ignored, so the instance is not tied to that view as it would be in Revit.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View specView) =>
            Place(symbol, new Point(location));
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentClosedEventArgs : EventArgs
    {
        public int DocumentId { get; }
        public DocumentClosedEventArgs(int documentId) { DocumentId = documentId; }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionMode Mode { get; }
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>
    /// Derives from System.OperationCanceledException, while Revit's version derives from Revit's
    /// own ApplicationException, so a catch of the system type also catches this one only here.
    /// </summary>
    public class OperationCanceledException : System.OperationCanceledException { }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException() : base("Attempt to modify the model outside of transaction.") { }
    }
}
