/*
 * Covers the building-permit export path. ProjectWithPermitData fills project information and the
 * storeys with shared parameter values, as an earlier export would have left them. ExportWinVM is
 * then built over ExportWinModel and must read those values back into split fields. The export
 * command's CanExecute has to follow the path, the municipality number and the storey codes.
 * ExportWinModel.Export must write the edited values back to the document and produce a single IFC
 * file that carries the height quantity and the building ID.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace AltaTro.Tests
{
    public class ExportTests
    {
        /// <summary>A project whose information and storeys hold what an earlier export wrote.</summary>
        static Document ProjectWithPermitData()
        {
            var doc = Host.NewProject();
            // The parameters are prepared before the transaction; CheckSharedParameters then runs
            // inside it, so each parameter exists before get_Parameter is asked for it.
            ParameterLookup.PrepareParameters(doc);
            using (var tx = new Transaction(doc, "data"))
            {
                tx.Start();
                ExportWinModel.CheckSharedParameters(doc, new[] { ParameterLookup.SiteLandTitleNumber, ParameterLookup.NK_QtoBuildingHeight,
                    ParameterLookup.NK_GrossPlannedArea, ParameterLookup.IfcLongName });
                var info = doc.ProjectInformation;
                // The dash and slashes separate the five parts that the view model later parses:
                // "0301", 12, 34, 0, 0.
                info.get_Parameter(ParameterLookup.SiteLandTitleNumber.Id).Set("0301-12/34/0/0");
                info.get_Parameter(BuiltInParameter.PROJECT_ADDRESS).Set("Nye Storgata 12B");
                // Values are stored in Revit internal units, so 9 m is converted here, and the
                // view model has to convert it back to 9.
                info.get_Parameter(ParameterLookup.NK_QtoBuildingHeight.Id).Set(CompUnits.ConvertToInternalFromMeters(9));
                var level1 = new FilteredElementCollector(doc).OfClass(typeof(Level)).First(l => l.Name == "Level 1");
                level1.get_Parameter(ParameterLookup.IfcLongName.Id).Set("U01");
                level1.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id).Set(CompUnits.ConvertToInternalFromMetersSquare(120));
                tx.Commit();
            }
            return doc;
        }

        [Fact]
        public void PopulateSplitsTitleNumberAndAddressAndListsStoreys()
        {
            var vm = new ExportWinVM(new ExportWinModel(ProjectWithPermitData()));

            var m = vm.Matrikkelnummer;
            // The title number from the fixture must come back as five parts, with the numeric
            // parts as nullable values that all have values.
            Assert.Equal(("0301", 12, 34, 0, 0), (m.Part1, m.Part2.Value, m.Part3.Value, m.Part4.Value, m.Part5.Value));
            Assert.True(m.IsValid);
            // "Nye Storgata 12B" is split into street, house number and letter.
            Assert.Equal(("Nye Storgata", "12", "B"), (vm.Postadresse.Part1, vm.Postadresse.Part2, vm.Postadresse.Part3));
            Assert.Equal(9, vm.Monehoyde, 9);
            // Only Level 1 is given a long name by the fixture, yet Level 2 is expected with H02.
            Assert.Equal(new[] { ("Level 1", "U01"), ("Level 2", "H02") }, vm.Levels.Select(l => (l.Name, l.EtajseNum)));
            Assert.Equal(120, vm.BebygdAreal, 9);
            // The default building type is 111, and its label has padding that is trimmed before
            // comparing.
            Assert.Equal(("111", "Enebolig"), (vm.SelectedBygData.Item1, vm.SelectedBygData.Item2.Trim()));
            Assert.Equal("111", vm.Bygningstype);
        }

        [Fact]
        public void PopulateTakesAProjectWithoutAnAddress()
        {
            var doc = ProjectWithPermitData();
            using (var tx = new Transaction(doc, "no address"))
            {
                tx.Start();
                // With a null address, Part1 becomes an empty string and the storeys are still
                // listed.
                doc.ProjectInformation.get_Parameter(BuiltInParameter.PROJECT_ADDRESS).Set((string)null);
                tx.Commit();
            }
            var vm = new ExportWinVM(new ExportWinModel(doc));

            Assert.Equal("", vm.Postadresse.Part1);
            Assert.Equal(2, vm.Levels.Count);
        }

        [Fact]
        public void ExportIsAllowedOnlyWithAPathAValidKommuneAndStoreyCodes()
        {
            var vm = new ExportWinVM(new ExportWinModel(ProjectWithPermitData()));
            // The placeholder prompt text counts as no path, so export stays disabled.
            vm.ExportPath = "velg en eksportfilbane...";
            Assert.False(vm.ExportCommand.CanExecute(null));
            vm.ExportPath = Path.Combine(Path.GetTempPath(), "bygg.ifc");
            Assert.True(vm.ExportCommand.CanExecute(null));

            // "301" has three digits, which makes the title number invalid until four digits are
            // restored.
            vm.Matrikkelnummer.Part1 = "301";
            Assert.False(vm.ExportCommand.CanExecute(null));
            vm.Matrikkelnummer.Part1 = "0301";
            // A free-text storey name that is not in the U01/H02 form sets AreLvlNamesBad, and
            // that alone blocks export.
            vm.Levels[1].EtajseNum = "2. etasje";
            Assert.True(vm.AreLvlNamesBad);
            Assert.False(vm.ExportCommand.CanExecute(null));
        }

        [Fact]
        public void ExportWritesTheValuesBackAndTheHeightAsAQuantity()
        {
            var doc = ProjectWithPermitData();
            var vm = new ExportWinVM(new ExportWinModel(doc));
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            vm.ExportPath = Path.Combine(dir, "bygg.ifc");
            vm.SettingsPath = "";
            vm.Bygningsnummer = "300012345";
            // Changing only the letter turns the written-back address into "Nye Storgata 12C".
            vm.Postadresse.Part3 = "C";
            vm.Levels[1].EtajseNum = "H01";
            vm.Levels[1].Bruttoareal = 80;

            vm.Model.Export(vm);

            var info = doc.ProjectInformation;
            Assert.Equal("300012345", info.get_Parameter(ParameterLookup.NK_BuildingID.Id).AsString());
            Assert.Equal("Nye Storgata 12C", info.get_Parameter(BuiltInParameter.PROJECT_ADDRESS).AsString());
            Assert.Equal("0301-12/34/0/0", info.get_Parameter(ParameterLookup.SiteLandTitleNumber.Id).AsString());
            Assert.Equal("111", info.get_Parameter(ParameterLookup.NK_OccupancyType.Id).AsString());
            var level2 = doc.GetElement(vm.Levels[1].Id);
            Assert.Equal("H01", level2.get_Parameter(ParameterLookup.IfcLongName.Id).AsString());
            Assert.Equal(80, CompUnits.ConvertFromInternalToMetersSquare(level2.get_Parameter(ParameterLookup.NK_GrossPlannedArea.Id).AsDouble()), 9);

            // The directory is fresh and random, so exactly one file proves that Export wrote
            // nothing besides the IFC.
            Assert.Equal(new[] { "bygg.ifc" }, Directory.GetFiles(dir).Select(Path.GetFileName));
            var lines = File.ReadAllLines(Path.Combine(dir, "bygg.ifc"));
            int q = System.Array.FindIndex(lines, l => l.Contains("IFCQUANTITYLENGTH('Height',$,$,9"));
            Assert.True(q > 0);
            // The entity id is the text before "=" on the height line, for example "#57" in
            // "#57=IFCQUANTITYLENGTH(...)". The next line must be an element quantity set whose
            // only member is that id.
            var quantityId = lines[q].Split('=')[0];
            Assert.Matches(@"=IFCELEMENTQUANTITY\('\w+',\$,'Qto_BuildingBaseQuantities',\$,\$,\(" + quantityId + @"\)\);$", lines[q + 1]);
            Assert.Contains(lines, l => l.Contains("IFCPROPERTYSINGLEVALUE('BuildingID',$,IFCLABEL('300012345'),$)"));
        }
    }
}
