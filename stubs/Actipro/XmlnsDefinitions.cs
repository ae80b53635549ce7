// Stands in for Actipro's WPF controls, written from this project's calls: maps the XAML
// namespaces the console's views use onto this library's namespaces.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/shared", "ActiproSoftware.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/winfx/xaml/grids", "ActiproSoftware.Windows.Controls.Grids")]
