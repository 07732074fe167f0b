/*
 * Code-behind for the ranges modal: builds its XAML and, once loaded, puts keyboard focus on
 * RangeBox.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Guardian.Modals.RangesToScan.ViewModel;

namespace Guardian.Modals.RangesToScan;

public partial class RangesToScanModal : UserControl
{
    public RangesToScanModal()
    {
        this.InitializeComponent();
        Loaded += (_, _) => Keyboard.Focus(RangeBox);
    }
}
