using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace AltaTro
{
	/// <summary>
	/// Interaction logic for DefaultTaskControl.xaml
	/// </summary>
	public partial class DefaultTaskControl : UserControl
	{
		public DefaultTaskControl()
		{
			// Applies DefaultTaskControl.xaml, which declares no children, so the panel stays
			// empty.
			this.InitializeComponent();
		}
	}
}
