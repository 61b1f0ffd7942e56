// Stand-in for Revit's API (RevitAPI.dll): the application, shared parameters, units and bindings.
// Plain behaviour written from AltaTro's calls: it keeps what the add-in gives it and hands it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        /// <summary>
        /// Both VersionNumber properties are fixed at "2024", where Revit reports the release that
        /// is running.
        /// </summary>
        public string VersionNumber { get; internal set; } = "2024";
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;

        /// <summary>The host closes a document: the add-in hears of it.</summary>
        public void RaiseDocumentClosed(Document doc) =>
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs(doc.GetHashCode()));
    }

    public class Application
    {
        private readonly Dictionary<string, DefinitionFile> sharedParameterFiles = new Dictionary<string, DefinitionFile>();
        public string VersionNumber => "2024";
        /// <summary>Revit's shortest curve, in feet.</summary>
        public double ShortCurveTolerance => 1.0 / 256;
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>
        /// templateFileName is ignored, and every new project gets the same contents from
        /// FillNewProject, where Revit builds the project from the given template.
        /// </summary>
        public Document NewProjectDocument(string templateFileName)
        {
            var doc = new Document(this, "Project1", false);
            doc.OpenTransactions++;
            doc.FillNewProject();
            doc.OpenTransactions--;
            return doc;
        }

        /// <summary>
        /// The template is ignored and the family starts with no categories, where Revit builds the
        /// family from the template file.
        /// </summary>
        public Document NewFamilyDocument(string templateFileName) => new Document(this, "Family1", true);

        /// <summary>Only family files open here: a family document named after the file.</summary>
        public Document OpenDocumentFile(string fileName)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("The file does not exist.", fileName);
            return new Document(this, Path.GetFileNameWithoutExtension(fileName), true) { PathName = fileName };
        }

        /// <summary>Null when no file is set; a file set anew starts with no groups.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrWhiteSpace(SharedParametersFilename) || !File.Exists(SharedParametersFilename))
                return null;
            // The file's contents are never read or written: groups live only in memory, keyed by
            // path, for this run. Revit parses the file and writes new definitions to it.
            if (!sharedParameterFiles.TryGetValue(SharedParametersFilename, out var file))
                sharedParameterFiles[SharedParametersFilename] = file = new DefinitionFile();
            return file;
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public string TypeId { get; }
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public bool Equals(ForgeTypeId other) => !(other is null) && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Area { get; } = new ForgeTypeId("spec:area");
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId Angle { get; } = new ForgeTypeId("spec:angle");
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:text"); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("spec:yesno"); }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("unit:meters");
        public static ForgeTypeId SquareMeters { get; } = new ForgeTypeId("unit:squareMeters");
    }

    /// <summary>Internal units are feet and square feet.</summary>
    public static class UnitUtils
    {
        /// <summary>
        /// Only metres and square metres are known, and any other unit throws, while Revit converts
        /// many units.
        /// </summary>
        private static double Factor(ForgeTypeId unit)
        {
            if (unit == UnitTypeId.Meters) return 0.3048;
            if (unit == UnitTypeId.SquareMeters) return 0.3048 * 0.3048;
            throw new ArgumentException("Unknown unit " + unit?.TypeId);
        }

        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * Factor(unitTypeId);
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / Factor(unitTypeId);
    }

    public class ExternalDefinitionCreationOptions
    {
        public string Name { get; }
        public ForgeTypeId Type { get; }
        public Guid GUID { get; set; } = Guid.NewGuid();
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
    }

    public class DefinitionFile : IDisposable
    {
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
        public void Dispose() { }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> groups = new List<DefinitionGroup>();

        public DefinitionGroup Create(string name)
        {
            if (groups.Any(g => g.Name == name))
                throw new ArgumentException("A group with this name already exists.");
            var group = new DefinitionGroup(name);
            groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => groups.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        public string Name { get; }
        public Definitions Definitions { get; } = new ExternalDefinitions();
        internal DefinitionGroup(string name) { Name = name; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        protected readonly List<Definition> List = new List<Definition>();
        public IEnumerator<Definition> GetEnumerator() => List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ExternalDefinitions : Definitions
    {
        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            var def = new ExternalDefinition(options.Name, options.Type, options.GUID);
            List.Add(def);
            return def;
        }
    }

    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> list = new List<Category>();

        public bool Insert(Category category)
        {
            if (category == null || Contains(category))
                return false;
            list.Add(category);
            return true;
        }

        public bool Contains(Category category) => category != null && list.Any(c => c.Id == category.Id);
        public IEnumerator<Category> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding
    {
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : Binding
    {
        public InstanceBinding(CategorySet categories) { Categories = categories; }
    }

    public class SharedParameterElement : Element
    {
        public Guid GuidValue { get; internal set; }

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            new FilteredElementCollector(document).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>()
                .FirstOrDefault(s => s.GuidValue == guid);
    }

    public class BindingMap
    {
        private readonly Document doc;
        private readonly List<(ExternalDefinition Definition, Binding Binding)> bindings = new List<(ExternalDefinition, Binding)>();
        internal BindingMap(Document doc) { this.doc = doc; }

        /// <summary>The definitions bound to the element's category.</summary>
        internal IEnumerable<ExternalDefinition> BoundTo(Element element) =>
            bindings.Where(b => b.Binding.Categories.Contains(element.Category)).Select(b => b.Definition);

        /// <summary>
        /// parameterGroup is ignored, where Revit uses it to place the parameter in the Properties
        /// palette.
        /// </summary>
        public bool Insert(Definition key, Binding item, BuiltInParameterGroup parameterGroup)
        {
            doc.CheckModifiable();
            if (!(key is ExternalDefinition def) || bindings.Any(b => b.Definition.GUID == def.GUID))
                return false;
            bindings.Add((def, item));
            doc.Add(new SharedParameterElement { Name = def.Name, GuidValue = def.GUID });
            return true;
        }
    }
}
