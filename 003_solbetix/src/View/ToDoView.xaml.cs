/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace solbetix.View;

public partial class ToDoView : UserControl
{
    public ToDoView()
    {
        InitializeComponent();
    }
}
