// Stand-in for Revit's API (RevitAPI.dll): IFC export. Writes a plain IFC file whose property sets are
// the user-defined ones of the mapping file that the options name, with values read from the document.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class IFCExportOptions
    {
        internal readonly Dictionary<string, string> Options = new Dictionary<string, string>();
        public void AddOption(string name, string value) { Options[name] = value; }
    }

    public partial class Document
    {
        /// <summary>
        /// Mapping file lines: "PropertySet:&lt;tab&gt;Name&lt;tab&gt;I&lt;tab&gt;IfcBuilding" then
        /// "&lt;tab&gt;Property&lt;tab&gt;Type&lt;tab&gt;Revit parameter" for each property.
        /// </summary>
        public bool Export(string folder, string name, IFCExportOptions options)
        {
            if (!Directory.Exists(folder))
                return false;
            var file = Path.Combine(folder, Path.HasExtension(name) ? name : name + ".ifc");
            var lines = new List<string>();
            int id = 0;
            string Add(string entity) { lines.Add($"#{++id}={entity};"); return "#" + id; }
            string Guid() => "'" + System.Guid.NewGuid().ToString("N") + "'";

            // Only the project, the building, the building-story levels and the user-defined
            // property sets are written, with no element geometry. Every option except the two
            // property-set ones is ignored, unlike Revit's IFC exporter, which writes the model's
            // elements.
            Add($"IFCPROJECT({Guid()},$,'{Title}',$,$,$,$,$,$)");
            var owners = new Dictionary<string, List<(Element Element, string Entity)>>(StringComparer.OrdinalIgnoreCase)
            {
                ["IfcBuilding"] = new List<(Element, string)> { (ProjectInformation, Add($"IFCBUILDING({Guid()},$,'{Title}',$,$,$,$,$,.ELEMENT.,$,$,$)")) },
                ["IfcBuildingStorey"] = new FilteredElementCollector(this).OfClass(typeof(Level)).Cast<Level>()
                    .Where(l => l.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.AsInteger() == 1)
                    .Select(l => ((Element)l, Add($"IFCBUILDINGSTOREY({Guid()},$,'{l.Name}',$,$,$,$,$,.ELEMENT.,{Real(l.Elevation * 0.3048)})"))).ToList(),
            };

            options.Options.TryGetValue("ExportUserDefinedPsets", out var userPsets);
            options.Options.TryGetValue("ExportUserDefinedPsetsFileName", out var mappingFile);
            if (string.Equals(userPsets, "true", StringComparison.OrdinalIgnoreCase) && File.Exists(mappingFile))
            {
                string[] set = null;
                var rows = new List<string[]>();
                foreach (var line in File.ReadLines(mappingFile).Append("PropertySet:"))
                {
                    var cells = line.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();
                    if (line.StartsWith("#") || cells.Length == 0)
                        continue;
                    if (cells[0] == "PropertySet:")
                    {
                        if (set != null && set.Length > 3)
                            foreach (var entity in set[3].Split(','))
                                if (owners.TryGetValue(entity.Trim(), out var targets))
                                    foreach (var (element, target) in targets)
                                        AddSet(set[1], element, target, rows, Add, Guid);
                        set = cells;
                        rows.Clear();
                    }
                    else if (cells.Length >= 2)
                        rows.Add(cells);
                }
            }
            // The schema is always IFC2X3 and the view definition always CoordinationView 2.0,
            // whatever the options hold, whereas Revit takes the IFC version from its options.
            var header = new[] { "ISO-10303-21;", "HEADER;", "FILE_DESCRIPTION(('ViewDefinition [CoordinationView_V2.0]'),'2;1');",
                $"FILE_NAME('{Path.GetFileName(file)}','{DateTime.Now:s}',(''),(''),'','','');", "FILE_SCHEMA(('IFC2X3'));", "ENDSEC;", "DATA;" };
            File.WriteAllLines(file, header.Concat(lines).Concat(new[] { "ENDSEC;", "END-ISO-10303-21;" }));
            return true;
        }

        /// <summary>Each property line, then the set that holds them, then the set's relation.</summary>
        private static void AddSet(string setName, Element element, string target, List<string[]> rows, Func<string, string> add, Func<string> guid)
        {
            var props = new List<string>();
            foreach (var row in rows)
            {
                var p = element.LookupParameter(row.Length > 2 ? row[2] : row[0]);
                if (p == null)
                    continue;
                string value;
                switch (row[1].ToLowerInvariant())
                {
                    case "length": value = $"IFCLENGTHMEASURE({Real(p.AsDouble() * 0.3048)})"; break;
                    case "area": value = $"IFCAREAMEASURE({Real(p.AsDouble() * 0.3048 * 0.3048)})"; break;
                    case "planeangle": value = $"IFCPLANEANGLEMEASURE({Real(p.AsDouble())})"; break;
                    case "boolean": value = p.AsInteger() == 1 ? "IFCBOOLEAN(.T.)" : "IFCBOOLEAN(.F.)"; break;
                    default: value = $"IFCLABEL('{(p.AsString() ?? "").Replace("'", "''")}')"; break;
                }
                props.Add(add($"IFCPROPERTYSINGLEVALUE('{row[0]}',$,{value},$)"));
            }
            if (props.Count == 0)
                return;
            var pset = add($"IFCPROPERTYSET({guid()},$,'{setName}',$,({string.Join(",", props)}))");
            add($"IFCRELDEFINESBYPROPERTIES({guid()},$,$,$,({target}),{pset})");
        }

        private static string Real(double v)
        {
            var s = v.ToString("R", CultureInfo.InvariantCulture);
            return s.Contains(".") || s.Contains("E") ? s : s + ".";
        }
    }
}
