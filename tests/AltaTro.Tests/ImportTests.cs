/*
 * Covers the import window's view model and model. AllNone must mirror the checked state of tasks
 * and subtasks, become null when they are mixed, and push a value down when it is set. A private
 * phase lookup is reached by reflection. PrepareTasks runs twice on one document, and the test
 * checks that the Nk_ materials are created once, that each task type gets its preset category and
 * material, and that the transparent green's appearance asset matches its Transparency.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Xunit;

namespace AltaTro.Tests
{
    public class ImportTests
    {
        [Fact]
        public void AllNoneFollowsTasksAndSubtasks()
        {
            var vm = new MainVM(new MainModel(Host.NewProject()));
            var building = new NkTask("bygning", "bygning.dwg", TaskType.Building);
            // FillBuildingTask adds the subtasks that the later assertions index and give
            // materials to.
            building.FillBuildingTask();
            var terrain = new NkTask("Terreng", "terreng.dwg", TaskType.Terrain);
            vm.Tasks.Add(building);
            vm.Tasks.Add(terrain);
            var raised = new List<string>();
            vm.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            Assert.True(vm.AllNone);
            // Unchecking one subtask makes the parent indeterminate (null). That state propagates
            // to AllNone, which raises PropertyChanged.
            building.Subtasks[1].IsChecked = false;
            Assert.Null(building.IsChecked);
            Assert.Null(vm.AllNone);
            Assert.Contains("AllNone", raised);

            // Setting AllNone cascades down through every task and every subtask.
            vm.AllNone = false;
            Assert.All(building.Subtasks.Append(terrain), t => Assert.False(t.IsChecked));
            Assert.False(building.IsChecked);
            vm.AllNone = true;
            Assert.All(building.Subtasks.Append(terrain), t => Assert.True(t.IsChecked));
        }

        [Fact]
        public void WithoutAnExistingPhaseShapesGoToThePhaseBeforeTheViewsPhase()
        {
            var doc = Host.NewProject();
            var phases = doc.Phases.Cast<Phase>().ToList();
            // The first phase is renamed, and the private lookup is then expected to return that
            // first phase's id.
            phases[0].Name = "Eksisterende";
            // The method is non-public, so it is reached by name; a rename makes GetMethod return
            // null and Invoke fails.
            var getExistingPhaseId = typeof(MainModel).GetMethod("GetExistingPhaseId", BindingFlags.NonPublic | BindingFlags.Instance);

            Assert.Equal(phases[0].Id, getExistingPhaseId.Invoke(new MainModel(doc), null));
        }

        [Fact]
        public void PrepareTasksMakesTheMaterialsOnceAndPresetsByTaskType()
        {
            var doc = Host.NewProject();
            NkTask building = null, terrain = null, vegetation = null, road = null, hedge = null;
            // Both runs use the same document, so the second PrepareTasks must find the materials
            // the first one made instead of adding copies.
            for (int run = 0; run < 2; run++)
            {
                var vm = new MainVM(new MainModel(doc));
                building = new NkTask("bygning", "bygning.dwg", TaskType.Building);
                building.FillBuildingTask();
                terrain = new NkTask("Terreng", "terreng.dwg", TaskType.Terrain);
                vegetation = new NkTask("Vegetasjon", "Vegetasjon.skp", TaskType.Vegetation);
                road = new NkTask("Veg", "veg.dwg", TaskType.Generic);
                // The trailing true makes this a grouping task; the hedge is added as its subtask
                // and still receives a preset.
                var objects = new NkTask("Objekter", "", TaskType.Generic, true);
                hedge = new NkTask("Hekk", "hekk.dwg", TaskType.Generic);
                objects.Subtasks.Add(hedge);
                foreach (var t in new[] { building, terrain, vegetation, road, objects })
                    vm.Tasks.Add(t);
                vm.PrepareTasks();
            }

            var nk = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().Where(m => m.Name.StartsWith("Nk_")).ToList();
            // Exactly seven Nk_ materials after two runs shows that none were duplicated.
            Assert.Equal(new[] { "Nk_Black", "Nk_Blue", "Nk_DarkGreenTr", "Nk_Gray", "Nk_Green", "Nk_Transparent", "Nk_White" }, nk.Select(m => m.Name).OrderBy(n => n));
            // The building's three subtasks get white, gray and black in order.
            Assert.Equal(new[] { "Nk_White", "Nk_Gray", "Nk_Black" }, building.Subtasks.Select(s => s.SelectedMaterial.Name));
            Assert.Equal("Site", building.SelectedCategory.Name);
            Assert.Equal(("Topography", "Nk_Green"), (terrain.SelectedCategory.Name, terrain.SelectedMaterial.Name));
            Assert.Equal(("Planting", "Nk_DarkGreenTr"), (vegetation.SelectedCategory.Name, vegetation.SelectedMaterial.Name));
            Assert.Equal(("Site", "Nk_Black"), (road.SelectedCategory.Name, road.SelectedMaterial.Name));
            Assert.Equal(("Site", "Nk_DarkGreenTr"), (hedge.SelectedCategory.Name, hedge.SelectedMaterial.Name));

            var darkGreen = nk.Single(m => m.Name == "Nk_DarkGreenTr");
            // Transparency 25 on the material corresponds to generic_transparency 0.25 in its
            // rendering asset, and the diffuse colour's green channel is 61.
            Assert.Equal(25, darkGreen.Transparency);
            var asset = ((AppearanceAssetElement)doc.GetElement(darkGreen.AppearanceAssetId)).GetRenderingAsset();
            Assert.Equal(0.25, ((AssetPropertyDouble)asset.FindByName("generic_transparency")).Value);
            Assert.Equal(61, ((AssetPropertyDoubleArray4d)asset.FindByName("generic_diffuse")).GetValueAsColor().Green);
        }
    }
}
