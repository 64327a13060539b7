/*
 * Code-behind for the help page that only loads its XAML content.
 */
using System.Windows.Controls;

namespace BraroFen.Views.Pages;

public partial class HelpPageView : UserControl
{
    public HelpPageView()
    {
        InitializeComponent();
    }
}
