/*
 * Code-behind for the about page that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace BraroFen.Views.Pages;

public partial class AboutPageView : UserControl
{
    public AboutPageView()
    {
        InitializeComponent();
    }
}
