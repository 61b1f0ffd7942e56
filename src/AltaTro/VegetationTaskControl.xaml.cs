/*
 * Code-behind for a WPF user control whose content is defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace AltaTro
{
    public partial class VegetationTaskControl : UserControl
    {
        public VegetationTaskControl()
        {
            // Builds the XAML-defined element tree.
            InitializeComponent();
        }
    }
}
