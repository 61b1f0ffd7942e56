/*
 * Models one node of the import task tree: either a parent that aggregates check state from its
 * subtasks, or a leaf that stores its own. Checking a parent pushes the value to every subtask,
 * and each subtask's IsChecked change is raised again on the parent, which MainVM forwards to
 * AllNone. Each task also carries the material and category chosen for it, plus flags that hide
 * those selectors.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO.Compression;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using TorbeLor.Core;

namespace AltaTro {
    public enum TaskType { Building, Generic, Terrain, Vegetation, TwoDee, Ortofoto }
    public class NkTask:NotifierBase {
        public TaskType Type;
        public string Name { get => name; private set => name = value; }
        public string ResourcePath { get; }
        /// <summary>
        /// A task with no subtasks counts as a leaf and returns its stored flag, which is true by
        /// default. A parent returns true, false or null when all, none or some of its subtasks are
        /// checked.
        /// </summary>
        public bool? IsChecked { 
            get {
                if(IsSubTask) return isChecked;
                var all = true;
                var none = true;
                foreach(var task in Subtasks) {
                    if(task.IsChecked == true) none = false;
                    else all = false;
                }
                return all ? true : none ? false : null;
            }
            set {
                // Setting null unchecks either kind. On a parent, this notification follows the
                // ones each subtask has already caused.
                if(IsSubTask) isChecked = value == true;
                else foreach(var task in Subtasks)
                        task.IsChecked = value == true;
                NotifyPropertyChanged("IsChecked");
            }
        }
        
        public ObservableCollection<NkTask> Subtasks { get; } = new ObservableCollection<NkTask>();
        public DisplayElem SelectedMaterial {
            get => selectedMaterial;
            set => SetNotify(ref selectedMaterial, value);
        }
        public DisplayElem SelectedCategory {
            get => selectedCategory;
            set => SetNotify(ref selectedCategory, value);
        }
        public bool CustomAction { get => customAction; set => SetNotify(ref customAction, value); }
        public bool IsBuildingTask => Type == TaskType.Building;
        public bool IsVegetationTask => Type == TaskType.Vegetation;
        public bool IsTerrainTask => Type == TaskType.Terrain;
        /// <summary>
        /// The leaf test is by subtask count, so a root task without subtasks behaves as a leaf.
        /// </summary>
        public bool IsSubTask => Subtasks.Count == 0;
        public bool HasSubTasks => Subtasks.Count != 0;
        public bool HasCustomAction => !string.IsNullOrWhiteSpace(CustomActionDescription);

        string name = "";
        bool isChecked = true;
        DisplayElem selectedMaterial = null;
        DisplayElem selectedCategory = null;
        /// <summary>
        /// Free-form string pairs held internally for the task.
        /// </summary>
        internal Dictionary<string, string> Metadata = new Dictionary<string, string>();
        bool customAction = false;

        public bool HideCategory { get; set; } = false;
        public bool HideMaterial { get; set; } = false;
        public string CustomActionDescription { get; internal set; } = "";

        public NkTask(string n, string rp, TaskType tt, bool hideSelection = false) {
            Name = n;
            ResourcePath = rp;
            Type = tt;
            // Hooked in the constructor so subtasks added later, as in FillBuildingTask, pass
            // their check changes up.
            Subtasks.CollectionChanged += Subtasks_CollectionChanged;
            // hideSelection hides both the category and material selectors.
            if(hideSelection) {
                HideCategory = true;
                HideMaterial = true;
            }
        }
        
        // add subtasks - subscribe to CheckBox event
        private void Subtasks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if(e.NewItems != null)
                foreach(NkTask t in e.NewItems)
                    t.PropertyChanged += Subtask_PropertyChanged;
            if(e.OldItems != null)
                foreach(NkTask t in e.OldItems)
                    t.PropertyChanged -= Subtask_PropertyChanged;
        }
        // propagate CheckBox event up to button
        private void Subtask_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if(e.PropertyName == "IsChecked")
                NotifyPropertyChanged("IsChecked");
        }

        public void FillBuildingTask() {
            // The order matters, because MainVM.PrepareTasks assigns white, gray and black to
            // indexes 0, 1 and 2. The category is hidden because only the parent's category is
            // set.
            Subtasks.Add(new NkTask("Vegger", "", TaskType.Building, false) { HideCategory = true });
            Subtasks.Add(new NkTask("Gulvplater", "", TaskType.Building, false) { HideCategory = true });
            Subtasks.Add(new NkTask("Tak", "", TaskType.Building, false) { HideCategory = true });
        }
    }
}
