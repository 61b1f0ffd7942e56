/*
 * Code-behind for the IFC export window. It adds the assembly version to the title, passes the
 * window to the shared window setup, exposes its data context as the view model and opens clicked
 * hyperlinks by their absolute URI.
 */
using Autodesk.Revit.DB;
using Microsoft.Win32;
using System;
using System.Windows;
using Core = TorbeLor.Core;
using System.Windows.Interop;
using RevitUtils;
using System.Windows.Navigation;

namespace AltaTro
{
    /// <summary>
    /// Interaction logic for ExportWin.xaml
    /// </summary>
    public partial class ExportWin : Window
    {
        internal ExportWin Win;
        public ExportWinVM ViewModel { get { return DataContext as ExportWinVM; } }
        public ExportWin()
        {
            InitializeComponent();
            Title += $" ({App.AssemblyVer})";
            Core.WindowExtensions.Prepare(this, true, true);
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Core.CoreUtils.OpenURL(e.Uri.AbsoluteUri);
        }
    }
}
