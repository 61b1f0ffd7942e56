/*
 * Hosts the import window, adding the assembly version to its title. When armed by the browse
 * action, it shifts itself once so its vertical centre stays put as its height changes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows;
using TorbeLor.Core;
using System.Windows.Controls;
using System.IO.Compression;

namespace AltaTro {
    public partial class MainWin : Window {
        public MainVM ViewModel => DataContext as MainVM;
        internal bool shouldShift = false;

        public MainWin() {
            InitializeComponent();
            Title += $" ({App.AssemblyVer})";
            // Prepare is an extension method from TorbeLor.Core.
            this.Prepare(true, true);
            SizeChanged += MainWin_SizeChanged;
        }

        private void MainWin_SizeChanged(object sender, SizeChangedEventArgs e) {
            if(!shouldShift) return;
            shouldShift = false;
            // Half the height change: growing from 400 to 600 gives -100, so Top moves up 100.
            double delta = (e.PreviousSize.Height - e.NewSize.Height) / 2;
            Top+= delta;
        }

    }
}
