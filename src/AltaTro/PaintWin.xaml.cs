/*
 * A modeless WPF window driven by the PaintWinVM set as its DataContext. It follows the view
 * model's MinimizeWin property to minimise or restore itself, and Clear empties the name filter.
 * Paint hands the selected material's id to App.PaintEE.Run. Closing the window detaches it from
 * the view model and clears the static PaintWinVM.Instance.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Core = TorbeLor.Core;

namespace AltaTro {
    /// <summary>
    /// Modeless window listing the document's materials; "Mal" paints picked faces through the
    /// PaintEE external event.
    /// </summary>
    public partial class PaintWin : Window {
        public PaintWinVM ViewModel => DataContext as PaintWinVM;

        public PaintWin() {
            InitializeComponent();
            Title += $" ({App.AssemblyVer})";
            // The window is modeless, so the Enter/Escape handler (which sets DialogResult) is
            // left out.
            Core.WindowExtensions.Prepare(this, true, false);
            // Subscribing through DataContextChanged keeps the PropertyChanged hook on whichever
            // view model is current, including one set after construction.
            DataContextChanged += PaintWin_DataContextChanged;
            Closed += PaintWin_Closed;
        }

        private void PaintWin_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if(e.OldValue is PaintWinVM oldVm)
                oldVm.PropertyChanged -= ViewModel_PropertyChanged;
            if(e.NewValue is PaintWinVM newVm)
                newVm.PropertyChanged += ViewModel_PropertyChanged;
        }

        // The window is minimised while faces are picked in Revit.
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if(e.PropertyName != nameof(PaintWinVM.MinimizeWin) || !(sender is PaintWinVM vm))
                return;
            var state = vm.MinimizeWin ? WindowState.Minimized : WindowState.Normal;
            // WindowState may only be set on the window's own thread, so a change raised on
            // another thread is marshalled with Dispatcher.Invoke, which waits until it is
            // applied.
            if(Dispatcher.CheckAccess())
                WindowState = state;
            else
                Dispatcher.Invoke(new Action(() => WindowState = state));
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e) {
            if(ViewModel != null)
                ViewModel.NameFilter = "";
        }

        private void Paint_Click(object sender, RoutedEventArgs e) {
            var vm = ViewModel;
            // A SelectedIndex of -1 means nothing is selected, and an index at or past
            // Materials.Count is ignored rather than throwing.
            if(vm == null || vm.SelectedIndex < 0 || vm.SelectedIndex >= vm.Materials.Count)
                return;
            App.PaintEE.Run(vm.Materials[vm.SelectedIndex].Id);
        }

        private void PaintWin_Closed(object sender, EventArgs e) {
            if(ViewModel != null)
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            PaintWinVM.Instance = null;
        }
    }
}
