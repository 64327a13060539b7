/*
 * Code-behind for the batch queue page; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace BraroFen.Views.Pages;

public partial class BatchQueuePageView : UserControl
{
    public BatchQueuePageView()
    {
        InitializeComponent();
    }
}
