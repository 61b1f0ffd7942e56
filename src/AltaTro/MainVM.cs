/*
 * Backs the import window. It loads Revit materials and categories, lets the user pick and verify
 * a zip package, and keeps a tree of checkable tasks whose check state bubbles up into AllNone.
 * PrepareTasks reuses or creates the Nk_ colour materials inside one transaction and assigns
 * default categories and materials by task type. ImportAction closes the window, shows progress
 * over Tasks and runs the model's import inside a transaction group. NewMaterial gives each
 * created material its own appearance asset, copied from a source material and recoloured.
 */
using TorbeLor.Core;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Visual;
using Point = System.Windows.Point;

namespace AltaTro {
    public class MainVM:NotifierBase {
        public string PackagePath { get => packagePath; set => SetNotify(ref packagePath, value); }
        public bool IsPathValid { get => isPathValid; set => SetNotify(ref isPathValid, value); }
        public double NSCurLoc { get; }
        public double EWCurLoc { get; }
        public double NSNewLoc { get => nSNewLoc; set => SetNotify(ref nSNewLoc, value); }
        public double EWNewLoc { get => eWNewLoc; set => SetNotify(ref eWNewLoc, value); }
        public double Lat { get => latLoc; set => SetNotify(ref latLoc, value); }
        public double Lon { get => lonLoc; set => SetNotify(ref lonLoc, value); }
        public string Prefix { get => prefix; set => SetNotify(ref prefix, value); }
        /// <summary>
        /// Tri-state summary of Tasks for a header checkbox: true when every task is checked, false
        /// when none is, and null when mixed. For example, three tasks with two checked give null,
        /// and an empty Tasks list gives true.
        /// </summary>
        public bool? AllNone {
            get {
                var all = true;
                var none = true;
                foreach(var task in Tasks) {
                    if(task.IsChecked == true) none = false;
                    else all = false;
                }
                return all ? true : none ? false : null;
            }
            // Setting null or false unchecks every task, and only true checks them. Each task's
            // own change also reaches Task_PropertyChanged, which raises AllNone again.
            set {
                foreach(var task in Tasks)
                    task.IsChecked = value == true;
                NotifyPropertyChanged("AllNone");
            }
        }
        public ObservableCollection<NkTask> Tasks { get; } = new ObservableCollection<NkTask>();
        public MainModel Model { get; }
        public List<DisplayElem> Materials { get; }
        public List<DisplayElem> RvtCategories { get; }
        public RelayCommand BrowseCommand { get; }
        public RelayCommand ImportCommand { get; }
        bool isPathValid = false;
        double latLoc = 0.0;
        double lonLoc = 0.0;
        double eWNewLoc = 0;
        double nSNewLoc = 0;
        public double TrueNorth = 0;
        public string System    = "";
        public string Coordinatesystem = "";
        string prefix = "";
        /// <summary>
        /// Static, so a chosen path outlives this view model and is verified and processed again by
        /// the next instance's constructor. Until a file is picked it holds the dummyVal
        /// placeholder text.
        /// </summary>
        static string packagePath = dummyVal;
        const string dummyVal = "velg en zip-pakke...";
        /// <summary>
        /// Set by NewMaterial when the document has no appearance asset to copy.
        /// </summary>
        internal bool NoAssetsFound = false;

        public MainVM(MainModel mod) {
            // Subscribing before anything else runs ensures every task added to Tasks afterwards
            // is hooked to Task_PropertyChanged.
            Tasks.CollectionChanged += Tasks_CollectionChanged;
            Model = mod;
            (Materials, RvtCategories) = Model.GetRevitData();
            // A path remembered from an earlier window is verified again, and it is processed only
            // if that check passes.
            if(PackagePath != dummyVal) {
                IsPathValid = Model.VerifyPackage(PackagePath);
                if(IsPathValid)
                    Model.ProcessPackage(this, PackagePath);
            }
            BrowseCommand = new RelayCommand(w => BrowseAction(w));
            ImportCommand = new RelayCommand(w => ImportAction(w));
            (EWCurLoc, NSCurLoc) = Model.GetProjectLocation();
        }

        // add tasks (NkTask) - subscribe to CheckBox event
        private void Tasks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // Hooks added tasks and unhooks removed ones, so removed tasks no longer raise
            // AllNone.
            if(e.NewItems != null)
                foreach(NkTask t in e.NewItems)
                    t.PropertyChanged += Task_PropertyChanged;
            if(e.OldItems != null)
                foreach(NkTask t in e.OldItems)
                    t.PropertyChanged -= Task_PropertyChanged;
        }

        // propagate CheckBox event up to button
        private void Task_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Only IsChecked changes affect AllNone; other task property changes are ignored.
            if(e.PropertyName == "IsChecked")
                NotifyPropertyChanged("AllNone");
        }

        // select path to Caltetra package
        private void BrowseAction(object _win) {
            if(_win is MainWin win) {
                // Arms the window's one-shot vertical recentring for its next size change.
                win.shouldShift = true;
            }
            OpenFileDialog dialog = new OpenFileDialog {
                Filter = "Caltetra zip package (*.zip)|*.zip",
            };
            var res = dialog.ShowDialog();
            if(res == true) {
                PackagePath = dialog.FileName;
                // Validity is evaluated again on each pick, and processing runs only when
                // verification passes.
                IsPathValid = Model.VerifyPackage(PackagePath);
                if(IsPathValid)
                    Model.ProcessPackage(this, PackagePath);
            }
        }
        
        private void ImportAction(object _win) {
            // find centre of Revit window
            Point revitScreenOffset = new Point(300,300);
            // Without a Window argument, the progress window is placed at (300,300). With one, it
            // goes to the closing window's centre; for example, Left 100 and Width 400 give X 300.
            if(_win is Window win) {
                revitScreenOffset.X = win.Left + win.Width / 2;
                revitScreenOffset.Y = win.Top + win.Height / 2;
                win.Close();
            }
            ProgressWin.Setup(Tasks, revitScreenOffset);
       
            // The group collects every transaction Import commits, and Assimilate merges them into
            // a single undo step in Revit.
            using(TransactionGroup transGroup = new TransactionGroup(Model.Doc, "Caltetra: import")) {
                transGroup.Start();
                Model.Import(this);
                transGroup.Assimilate();
            }
        }

        /// <summary>
        /// Case-insensitive substring match that returns the first hit, so "Nk_Gray" matches a
        /// material named "old nk_gray copy". Returns null when nothing matches.
        /// </summary>
        public DisplayElem FindMaterial(string n) => Materials.FirstOrDefault(m => m.Name.ToLower().Contains(n.ToLower()));
        /// <summary>
        /// Exact, case-sensitive name match; returns null when there is none.
        /// </summary>
        public DisplayElem FindCategory(string n) => RvtCategories.FirstOrDefault(c => c.Name == n);
        internal void PrepareTasks() {
            // The Revit version decides which existing material name is searched as the copy
            // source: "default" up to 2023 and "Analytical Panels" after that. If that name is not
            // found, the first material in the list is used.
            int rvtVer = int.Parse(Model.Doc.Application.VersionNumber);
            string appCat = rvtVer <= 2023 ? "default" : "Analytical Panels";

            DisplayElem copyMaterial = FindMaterial(appCat) ?? Materials.FirstOrDefault();

            //prepare colored materials (Caltetra) and transparent material (Revit)
            DisplayElem matWhite,matGray,matGreen,matBlue,matBlack,matGreenTr;
            // Creating materials modifies the document, so it needs an open transaction. Materials
            // whose name already contains an Nk_ name are reused rather than created again.
            using(Transaction trans = new Transaction(Model.Doc, "Caltetra: prepare materials")) {
                trans.Start();
                matWhite = FindMaterial("Nk_White") ?? NewMaterial(copyMaterial, new Color(255,255,255),    "Nk_White");
                matGray  = FindMaterial("Nk_Gray")  ?? NewMaterial(copyMaterial, new Color(166,166,166),    "Nk_Gray");
                matGreen = FindMaterial("Nk_Green") ?? NewMaterial(copyMaterial, new Color(102,152,72),    "Nk_Green");
                matBlue  = FindMaterial("Nk_Blue")  ?? NewMaterial(copyMaterial, new Color(97,162,240),    "Nk_Blue");
                matBlack = FindMaterial("Nk_Black") ?? NewMaterial(copyMaterial, new Color(25,25,25),      "Nk_Black");
                // The last argument is transparency in percent: 25 here, and 100 for the fully
                // transparent material stored on the model.
                matGreenTr=FindMaterial("Nk_DarkGreenTr") ?? NewMaterial(copyMaterial, new Color(32,61,14), "Nk_DarkGreenTr", 25);
                Model.TransparentMat = FindMaterial("Nk_Transparent") ?? NewMaterial(copyMaterial, new Color(255,255,255), "Nk_Transparent", 100);
                trans.Commit();
            }

            // Categories are matched by exact name, so a missing one leaves null on the tasks that
            // use it.
            DisplayElem buildCat = FindCategory("Site");
            DisplayElem terrainCat = FindCategory("Topography");
            DisplayElem vegCat = FindCategory("Planting");
            
            foreach(var rootTask in Tasks) {
                switch(rootTask.Type) {
                    // Building tasks expect the three subtasks from FillBuildingTask, in that
                    // order, and give them white, gray and black.
                    case TaskType.Building:
                        rootTask.SelectedCategory = buildCat;
                        rootTask.Subtasks[0].SelectedMaterial = matWhite;
                        rootTask.Subtasks[1].SelectedMaterial = matGray;
                        rootTask.Subtasks[2].SelectedMaterial = matBlack;
                        break;
                    case TaskType.Terrain:
                        rootTask.SelectedCategory = terrainCat;
                        rootTask.SelectedMaterial = matGreen;
                        break;
                    case TaskType.Vegetation:
                        rootTask.SelectedCategory = vegCat;
                        rootTask.SelectedMaterial = matGreenTr;
                        break;
                    // Generic, TwoDee and Ortofoto tasks land here and get buildCat plus a
                    // material chosen by name: "Veg" gets black, "Vann" blue, and any other gray.
                    // Their subtasks follow the same pattern, with "Hekk" getting transparent
                    // green and "Jernbane" black.
                    default:
                        rootTask.SelectedCategory = buildCat;
                        rootTask.SelectedMaterial = rootTask.Name == "Veg" ? matBlack :
                                                    rootTask.Name == "Vann" ? matBlue :
                                                    matGray;
                        foreach(var subTask in rootTask.Subtasks) {
                            subTask.SelectedCategory = buildCat;
                            subTask.SelectedMaterial = subTask.Name == "Hekk" ? matGreenTr :
                                                       subTask.Name == "Jernbane" ? matBlack :
                                                       matGray;
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// Creates a material called name with the given colour and an optional transparency
        /// percent. It gives the material its own appearance asset based on the source's, adds it
        /// to Materials and returns it. It must run inside an open transaction.
        /// </summary>
        DisplayElem NewMaterial(DisplayElem source, Color color, string name, int transp = 0) {
            ElementId matID = Material.Create(Model.Doc, name);
            Material m = Model.Doc.GetElement(matID) as Material;            
            m.Color = color;
            // Only positive values are applied, so 0 leaves the material's default transparency.
            if(transp > 0)
                m.Transparency = transp;

            // try to get the aspect of source material...
            var srcMat = Model.Doc.GetElement(source.Id) as Material;
            var srcAssetElem = Model.Doc.GetElement(srcMat.AppearanceAssetId) as AppearanceAssetElement;

            // if AppAssetElem is null, try to find another material
            if(srcAssetElem == null) {
                var materialAssetCollector = new FilteredElementCollector(Model.Doc).OfClass(typeof(AppearanceAssetElement));
                foreach(AppearanceAssetElement appAss in materialAssetCollector) {
                    srcAssetElem = appAss;
                    break;
                }
            }
            // if AppAssetElem is STILL null, default materials should be added/enabled (2023)
            if(srcAssetElem == null) {
                // With no asset at all, the material keeps only its shading colour and no
                // appearance asset is assigned.
                NoAssetsFound = true;
            }
            else {
                var srcRenderingAsset = srcAssetElem.GetRenderingAsset();
                // A new asset element with the material's name duplicates the source rendering
                // asset, so edits below leave the source untouched.
                var destAppearanceAssetElem = AppearanceAssetElement.Create(Model.Doc, name, srcRenderingAsset);

                using(AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(Model.Doc)) {
                    var destEditableAssetCopy = editScope.Start(destAppearanceAssetElem.Id);
                    
                    // Each property is set only when it exists with the expected type; otherwise
                    // the copied value stays.
                    if (destEditableAssetCopy.FindByName("generic_diffuse") is AssetPropertyDoubleArray4d genericDiffuseProp)
                        genericDiffuseProp.SetValueAsColor(color);
                    
                    if(transp > 0) {
                        if(destEditableAssetCopy.FindByName("generic_transparency") is AssetPropertyDouble transpProp)
                            transpProp.Value = 0.01 * transp;
                    }
                    editScope.Commit(false);
                }
                m.AppearanceAssetId = destAppearanceAssetElem.Id;
            }
            var newMat = new DisplayElem(m);
            // Adding to Materials lets later FindMaterial calls find this material.
            Materials.Add(newMat);
            return newMat;
        }
    }
}
