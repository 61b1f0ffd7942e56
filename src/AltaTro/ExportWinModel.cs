/*
 * Moves building data between the Revit project and the export view model, and produces the IFC
 * file. Populate reads project information and building-story levels into the view model. Export
 * writes the edited values back inside one transaction, first adding any missing shared parameters
 * through CheckSharedParameters. It then exports to a temporary IFC file, which FixQuantities
 * rewrites into the final file. Reading and writing use the same ParameterLookup definitions, so
 * ParameterLookup.PrepareParameters must have run before either one.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Core = TorbeLor.Core;
using Newtonsoft.Json;
using System.Xaml;

namespace AltaTro
{
    public class ExportWinModel
    {
        public Document Doc { get;set; }
        public ExportWinModel(Document doc)
        {
            Doc = doc;
        }
        internal void Populate(ExportWinVM vm)
        {
            ProjectInfo info = Doc.ProjectInformation;
            // A missing parameter reads as an empty string or as zero instead of throwing.
            vm.Bygningstype = info.get_Parameter(ParameterLookup.NK_OccupancyType.Id)?.AsString()??"";
            vm.BebygdAreal = CompUnits.ConvertFromInternalToMetersSquare(info.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id)?.AsDouble() ?? 0);
            string matrikkelnummer = info.get_Parameter(ParameterLookup.SiteLandTitleNumber.Id)?.AsString()??"";
            // Splitting on '-' and '/' mirrors SiteNumberData.Combined, so "0301-12/34/0/0" gives
            // five fields. Any other count leaves the view model's defaults in place.
            var matrArr = matrikkelnummer.Split(new char[] { '-','/' });
            if (matrArr.Length == 5)
            {
                // The first field is only checked to be a number and kept as written, so leading
                // zeros stay, e.g. "0301" for the four-digit check.
                if(int.TryParse(matrArr[0], out int part1))
                    vm.Matrikkelnummer.Part1 = matrArr[0];
                else vm.Matrikkelnummer.Part1 = null;
                // A field that isn't a whole number becomes null, which keeps
                // Matrikkelnummer.IsValid false until the user corrects it.
                if (int.TryParse(matrArr[1], out int part2))
                    vm.Matrikkelnummer.Part2 = part2;
                else vm.Matrikkelnummer.Part2 = null;
                if (int.TryParse(matrArr[2], out int part3))
                    vm.Matrikkelnummer.Part3 = part3;
                else vm.Matrikkelnummer.Part3 = null;
                if (int.TryParse(matrArr[3], out int part4))
                    vm.Matrikkelnummer.Part4 = part4;
                else vm.Matrikkelnummer.Part4 = null;
                if (int.TryParse(matrArr[4], out int part5))
                    vm.Matrikkelnummer.Part5 = part5;
                else vm.Matrikkelnummer.Part5 = null;
            }
            // An address with no value counts as empty.
            string address = info.get_Parameter(BuiltInParameter.PROJECT_ADDRESS)?.AsString() ?? "";
            // A street number is split off only when there are three or more space-separated
            // words. With fewer words, the whole text goes into Part1.
            if (address.Split(new char[] { ' ' }).Length >= 3)
            {
                // Everything before the last space is the street and the last word is the number.
                // For example "Main street 12B" gives "Main street".
                int streetEndIdx = address.LastIndexOf(' ');
                vm.Postadresse.Part1 = address.Substring(0, streetEndIdx);
                string streetnumber = address.Substring(streetEndIdx + 1);
                // The pattern separates the leading digits from the letters after them, so "12B"
                // yields "12" and "B". Either group may be empty.
                Match addparts = Regex.Match(streetnumber, @"(\d*)([A-Za-z]*)");
                vm.Postadresse.Part2 = addparts.Groups[1].Value;
                vm.Postadresse.Part3 = addparts.Groups[2].Value;
            }
            else vm.Postadresse.Part1 = address;
            vm.Bygningsnummer = info.get_Parameter(ParameterLookup.NK_BuildingID.Id)?.AsString()??"";
            vm.Monehoyde = CompUnits.ConvertFromInternalToMeters(info.get_Parameter(ParameterLookup.NK_QtoBuildingHeight.Id)?.AsDouble()??0);
            var allLvlsCol = new FilteredElementCollector(Doc).OfClass(typeof(Level));
            int idx = 1;
            foreach(Level l in allLvlsCol)
            {
                // Only levels flagged as building stories are read.
                bool include = l.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY).AsInteger() == 1;
                if (!include) continue;
                double elev = CompUnits.ConvertFromInternalToMeters(l.ProjectElevation);
                // Elevation is kept in meters. Id lets Export find the level again.
                LevelData newData = new LevelData(l.Name, elev);
                newData.Id = l.Id;
                vm.Levels.Add(newData);
                newData.Bruttoareal = CompUnits.ConvertFromInternalToMetersSquare(l.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id)?.AsDouble() ?? 0);
                newData.Bruksareal = CompUnits.ConvertFromInternalToMetersSquare(l.get_Parameter(ParameterLookup.NK_NetPlannedArea.Id)?.AsDouble() ?? 0);
                // The counter advances only for included levels, giving H01, H02 and so on. This
                // value is used when the level has no IfcLongName value.
                string dummyid = $"H{idx++.ToString().PadLeft(2,'0')}";
                newData.EtajseNum = l.get_Parameter(ParameterLookup.IfcLongName.Id)?.AsString() ?? dummyid;
            }
            // Replaces the project area read above with the sum of the levels' gross areas.
            vm.BebygdAreal = vm.Levels.Sum(l => l.Bruttoareal);
            GetBuildingData(vm.BygningstypeData);
            // Setting SelectedBygData also sets Bygningstype to the first entry's first field,
            // replacing the value read from the project.
            vm.SelectedBygData = vm.BygningstypeData.FirstOrDefault();
        }
        /// <summary>
        /// Parses the bygningstype resource text into one entry per non-empty line. Each entry
        /// needs exactly two fields separated by ';', and other lines are skipped.
        /// </summary>
        private void GetBuildingData(List<Tuple<string,string>> data)
        {
            string allData = AdditonalData.bygningstype.ToString();
            var splitted = allData.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach(var str in splitted)
            {
                var bygsplit = str.Split(new char[] { ';' });
                if (bygsplit.Length != 2) continue;
                data.Add(new Tuple<string, string>(bygsplit[0], bygsplit[1]));
            }
        }

        /// <summary>
        /// Writes the window's values back where Populate read them, exports IFC with the chosen
        /// settings (else the defaults) and the Caltetra property sets, then fixes the height
        /// quantity. The IFC file is named after the chosen path.
        /// </summary>
        internal void Export(ExportWinVM vm)
        {
            string exportDir = Path.GetDirectoryName(vm.ExportPath);
            string exportName = Path.GetFileNameWithoutExtension(vm.ExportPath);
            // The embedded mapping is written to the same temp-folder file on every export,
            // overwriting the previous copy.
            string mappingPath = Path.Combine(Path.GetTempPath(), "Caltetra_IFC_Mapping.txt");
            File.WriteAllText(mappingPath, AdditonalData.IFC_Mapping);
            // If the settings path doesn't exist, the built-in defaults are used.
            string settings = File.Exists(vm.SettingsPath) ? File.ReadAllText(vm.SettingsPath) : AdditonalData.DefaultExportSettings;
            var options = new IFCExportOptions();
            // Each JSON key becomes an export option with its value as text. A null value becomes
            // an empty string.
            foreach (var option in JsonConvert.DeserializeObject<Dictionary<string, object>>(settings))
                options.AddOption(option.Key, option.Value?.ToString() ?? "");
            // These two options are added on top of the chosen settings so that the exporter reads
            // the mapping file written above.
            options.AddOption("ExportUserDefinedPsets", "true");
            options.AddOption("ExportUserDefinedPsetsFileName", mappingPath);

            using (Transaction tx = new Transaction(Doc, "Caltetra: export IFC"))
            {
                // Binding new shared parameters and setting values both change the document, so
                // both need this open transaction.
                tx.Start();
                CheckSharedParameters(Doc, new ParameterData[] { ParameterLookup.SiteLandTitleNumber, ParameterLookup.NK_OccupancyType,
                    ParameterLookup.NK_BuildingID, ParameterLookup.NK_QtoBuildingHeight, ParameterLookup.NK_GrossPlannedArea,
                    ParameterLookup.NK_NetPlannedArea, ParameterLookup.IfcLongName, ParameterLookup.NK_IsExternal,
                    ParameterLookup.NK_LoadBearing, ParameterLookup.NK_TrueNorth });
                ProjectInfo info = Doc.ProjectInformation;
                // Values are written back in the same form Populate read them, so the Combined
                // strings round-trip through the splitting done there.
                info.get_Parameter(ParameterLookup.NK_OccupancyType.Id)?.Set(vm.Bygningstype);
                info.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id)?.Set(CompUnits.ConvertToInternalFromMetersSquare(vm.BebygdAreal));
                info.get_Parameter(ParameterLookup.SiteLandTitleNumber.Id)?.Set(vm.Matrikkelnummer.Combined);
                info.get_Parameter(BuiltInParameter.PROJECT_ADDRESS).Set(vm.Postadresse.Combined);
                info.get_Parameter(ParameterLookup.NK_BuildingID.Id)?.Set(vm.Bygningsnummer);
                info.get_Parameter(ParameterLookup.NK_QtoBuildingHeight.Id)?.Set(CompUnits.ConvertToInternalFromMeters(vm.Monehoyde));
                foreach (LevelData ld in vm.Levels)
                {
                    Element l = Doc.GetElement(ld.Id);
                    l.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id)?.Set(CompUnits.ConvertToInternalFromMetersSquare(ld.Bruttoareal));
                    l.get_Parameter(ParameterLookup.NK_NetPlannedArea.Id)?.Set(CompUnits.ConvertToInternalFromMetersSquare(ld.Bruksareal));
                    l.get_Parameter(ParameterLookup.IfcLongName.Id)?.Set(ld.EtajseNum);
                }
                // The export runs while the transaction is still open, so the model being exported
                // already holds the values just set. The output is the temporary file.
                Doc.Export(exportDir, exportName + "_temp.ifc", options);
                tx.Commit();
            }
            // Runs after Commit and turns the temporary file into the final exportName.ifc.
            FixQuantities(exportDir, exportName);
        }

        /// <summary>
        /// Returns the model file name without its extension. For a workshared model that isn't in
        /// the cloud, the central model path is used. Returns an empty string when there is no path
        /// or when any step throws.
        /// </summary>
        internal static string GetDocTitle(Document doc)
        {
            try
            {
                string pth = "";
                if (doc.IsWorkshared && !doc.IsModelInCloud)
                    pth = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath());
                else pth = doc.PathName;
                if (string.IsNullOrWhiteSpace(pth)) return "";
                return Path.GetFileNameWithoutExtension(pth);
            }
            catch { return ""; }
        }
        /// <summary>
        /// Copies the temporary IFC file line by line into the final file, turning the building
        /// base quantities from a property set into an element quantity. prevLine buffers one line.
        /// When the property set line arrives, the buffered line before it is rewritten as a height
        /// quantity instead of being copied. A null prevLine means nothing is buffered.
        /// </summary>
        private void FixQuantities(string exportDir, string exportName)
        {
            string tmpPath = Path.Combine(exportDir, exportName + "_temp.ifc");
            string ifcPath = Path.Combine(exportDir, exportName + ".ifc");
            var lines = File.ReadLines(tmpPath);
            using (var writer = new StreamWriter(ifcPath))
            {
                string prevLine = null;
                foreach(string str in lines)
                {
                    if (prevLine == null)
                    {
                        prevLine = str;
                        continue;
                    }
                    if (str.Contains("Qto_BuildingBaseQuantities"))
                    {
                        // Keeps the line's entity id and the text inside its last parentheses. For
                        // example
                        // "#120=IFCPROPERTYSINGLEVALUE('Height',$,IFCLENGTHMEASURE(12.5),$);"
                        // gives "#120" and "12.5", written out as
                        // "#120=IFCQUANTITYLENGTH('Height',$,$,12.5);".
                        string propName = prevLine.Split(new char[] { '=' }).First();
                        string propValue = prevLine.Split(new char[] { '(' }).Last().Split(new char[] { ')' }).First();
                        string height = propName + "=IFCQUANTITYLENGTH('Height',$,$," + propValue + ");";
                        writer.WriteLine(height);
                        var strSplit = str.Split(new char[] { ',' });
                        // The id and the other fields stay the same, but the entity type changes
                        // and the fourth field becomes two unset fields. This is because an
                        // element quantity has one more field than a property set.
                        strSplit[0] = strSplit[0].Replace("IFCPROPERTYSET", "IFCELEMENTQUANTITY");
                        strSplit[3] = "$,$";
                        string nwStr = string.Join(",", strSplit);
                        writer.WriteLine(nwStr);
                        // Both lines have been written, so nothing stays buffered. The next line
                        // is only buffered, not checked.
                        prevLine = null;
                    }
                    else
                    {
                        writer.WriteLine(prevLine);
                        prevLine = str;
                    }

                }
                // Flushes the last buffered line.
                if(prevLine != null)
                    writer.WriteLine(prevLine);
            }
            File.Delete(tmpPath);
        }

        /// <summary>
        /// Adds missing shared parameters by their GUID through a temporary shared parameter file,
        /// then restores the user's own file setting and deletes the temporary file.
        /// </summary>
        internal static void CheckSharedParameters(Document doc, ParameterData[] defsToCheck)
        {
            var app = doc.Application;
            // The user's shared parameter file setting is restored in finally, so it stays
            // unchanged even if a step throws.
            string backup = app.SharedParametersFilename;
            // GetTempFileName creates an empty file to hold the new definitions.
            string tmpPath = Path.GetTempFileName();
            app.SharedParametersFilename = tmpPath;
            DefinitionFile sharedParameterFile = app.OpenSharedParameterFile();
            try
            {
                DefinitionGroup group = sharedParameterFile.Groups.Create("Caltetra");
                ExternalDefinitions definitions = group.Definitions as ExternalDefinitions;
                BindingMap bindings = doc.ParameterBindings;
                foreach (var def in defsToCheck)
                {
                    // Parameters are matched by GUID, so one already in the project is left as it
                    // is, whatever its name.
                    var found = SharedParameterElement.Lookup(doc, def.Id);
                    if (found is null)
                    {
                        // The new definition is built from the ParameterData's GUID, name and
                        // type. It is bound as an instance parameter to that entry's categories
                        // under the data group.
                        ExternalDefinition def_ext = definitions.Create(CompUnits.GetExtDef(def.Id, def.Name, def.Type)) as ExternalDefinition;
                        CategorySet cats = new CategorySet();
                        foreach (BuiltInCategory bic in def.Categories)
                            cats.Insert(Category.GetCategory(doc, bic));
                        InstanceBinding kb = new InstanceBinding(cats);
                        bindings.Insert(def_ext, kb, BuiltInParameterGroup.PG_DATA);
                    }
                }
            }
            finally
            {
                sharedParameterFile.Dispose();
                app.SharedParametersFilename = backup;
                File.Delete(tmpPath);
            }
        }
    }
}
