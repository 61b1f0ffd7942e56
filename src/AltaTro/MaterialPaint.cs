/*
 * Revit commands and view-model support for painting and editing faces. PaintFacesCommand opens a
 * modeless paint window whose view model is kept in PaintWinVM.Instance. PaintEEHandler stores a
 * material id in Run; when Revit executes the raised event, it passes that id to SelectPaintFaces
 * on the same instance. EditCommand and DeleteFacesCommand share one flow and differ only in which
 * elements are picked and what is done with them. MainModel carries out the painting, picking and
 * editing.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Core = TorbeLor.Core;

namespace AltaTro
{
    public class PaintEEHandler : BaseExtEvent
    {
        /// <summary>
        /// Set by Run just before the event is raised, and read when Revit executes it.
        /// </summary>
        private ElementId MaterialId = ElementId.InvalidElementId;
        public PaintEEHandler() : base(true) { }
        public override void MainExecute(UIApplication app)
        {
            PaintWinVM vm = PaintWinVM.Instance;
            // Does nothing when no paint window view model exists.
            if (vm is null) return;
            vm.SelectPaintFaces(MaterialId);
        }
        public ExternalEventRequest Run(ElementId id)
        {
            MaterialId = id;
            return Raise();
        }
    }
    [Transaction(TransactionMode.Manual)]
    public class PaintFacesCommand : BaseCommand
    {
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            if(doc.IsFamilyDocument)
            {
                message = "Please use a project document";
                return Result.Cancelled;
            }
            // While an instance exists, no second window is created.
            if (PaintWinVM.Instance != null)
                return Result.Cancelled;
            PaintWinVM.Instance = new PaintWinVM(new MainModel(doc));
            var win = new PaintWin() { DataContext = PaintWinVM.Instance };
            // Making Revit's main window the owner keeps this modeless window above Revit.
            new WindowInteropHelper(win).Owner = commandData.Application.MainWindowHandle;
            win.Show();
            return Result.Succeeded;
        }
    }
    /// <summary>
    /// Lets the user pick imported shapes and makes them editable. DeleteFacesCommand picks the
    /// editable ones instead and deletes faces of them.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class EditCommand : BaseCommand
    {
        /// <summary>
        /// These two members are the only differences between this command and DeleteFacesCommand.
        /// </summary>
        protected virtual bool PickEditable => false;
        protected virtual void Change(MainModel model, List<ElementId> ids) => model.MakeEditable(ids);
        public override Result MainCommand(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            if (doc.IsFamilyDocument)
            {
                message = "Please use a project document";
                return Result.Cancelled;
            }
            var model = new MainModel(doc);
            // Null when nothing qualifies or the user cancels the pick.
            List<ElementId> ids = model.IsolateSelect(PickEditable);
            if (ids == null || ids.Count == 0)
                return Result.Cancelled;
            Change(model, ids);
            return Result.Succeeded;
        }
    }
    [Transaction(TransactionMode.Manual)]
    public class DeleteFacesCommand : EditCommand
    {
        protected override bool PickEditable => true;
        protected override void Change(MainModel model, List<ElementId> ids) => model.SelectDeleteFaces(ids);
    }
    public class MaterialItem : Core.NotifierBase
    {
        internal ElementId Id;
        public string Name { get; }
        private Autodesk.Revit.DB.Color color;
        /// <summary>
        /// Converts the stored Revit color to a WPF color with the same red, green and blue values
        /// and full opacity.
        /// </summary>
        public System.Windows.Media.Color Color { get { return System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue); } }
        private bool visible = true;
        /// <summary>
        /// The name filter clears this flag to hide the material.
        /// </summary>
        public bool Visible
        {
            get { return visible;  }
            set { SetNotify(ref visible, value); }
        }
        public MaterialItem(Autodesk.Revit.DB.Material mat)
        {
            Name = mat.Name;
            Id = mat.Id;
            color = mat.Color;
        }
    }
    public class PaintWinVM : Core.NotifierBase
    {
        /// <summary>
        /// Set by PaintFacesCommand and read by PaintEEHandler. While it is set, the command
        /// creates no other view model.
        /// </summary>
        public static PaintWinVM Instance;
        internal MainModel Model;
        public List<MaterialItem> Materials { get; } = new List<MaterialItem>();

        private int selectedIndex = 0;
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set { SetNotify(ref selectedIndex, value);}
        }
        private string nameFilter = "";
        public string NameFilter
        {
            get { return nameFilter; }
            // Each change reapplies the filter and refreshes HasFilterText.
            set { SetNotify(ref nameFilter, value);
                FilterVisibility();
                NotifyPropertyChanged(nameof(HasFilterText));
            }
        }
        public bool HasFilterText
        {
            get { return !string.IsNullOrWhiteSpace(nameFilter); }
        }
        public PaintWinVM(MainModel model)
        {
            Model = model;
            model.Update(this);
        }
        private void FilterVisibility()
        {
            // A blank filter shows every material. Otherwise the filter keeps names that contain
            // it, ignoring case, so "con" keeps "Concrete".
            if(string.IsNullOrWhiteSpace(nameFilter))
            {
                foreach (var v in Materials)
                    v.Visible = true;
                return;
            }
            string filter = nameFilter.ToLower();
            foreach (var v in Materials)
                v.Visible = v.Name.ToLower().Contains(filter);
        }
        private bool minimizeWin = false;
        public bool MinimizeWin
        { 
            get { return minimizeWin; }
            set { SetNotify(ref minimizeWin, value); }  
        }

        internal void SelectPaintFaces(ElementId materialId)
        {
            // MinimizeWin is true only while the model's pick runs, then it is reset.
            MinimizeWin = true;
            Model.SelectPaintFaces(materialId);
            MinimizeWin = false;
        }
    }
}
