/*
 * Code-behind for the main window: it attaches the MainWindowVM view model, trims the toolbar
 * template, passes the diagrams' rendered widths to the view model, and moves keyboard focus when
 * the tab changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuanoNix
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // The view model is set before InitializeComponent, so the XAML bindings find it when
            // they are created.
            DataContext = new MainWindowVM(this);
            InitializeComponent();
        }

        private void ToolBar_OnLoaded(object sender, RoutedEventArgs e)
        {
            var myToolBar = sender as ToolBar;

            // FindName searches the toolbar's control template, and the null checks let a template
            // without these named parts pass unchanged.
            var overflowGrid = myToolBar.Template.FindName("OverflowGrid", myToolBar) as FrameworkElement;
            if(overflowGrid != null)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }

            var mainPanelBorder = myToolBar.Template.FindName("MainPanelBorder", myToolBar) as FrameworkElement;
            if(mainPanelBorder != null)
            {
                // An empty Thickness means a zero margin on all four sides.
                mainPanelBorder.Margin = new Thickness();
            }
        }

        /// <summary>
        /// The extension diagrams place their marks by the width they actually get.
        /// </summary>
        private void WearDiagram_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ((MainWindowVM)DataContext).WearDiagramWidth = e.NewSize.Width;
        }

        /// <summary>
        /// This does the same as the handler above, but for the admin diagram, and it has its own
        /// width property.
        /// </summary>
        private void WearDiagramAdmin_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ((MainWindowVM)DataContext).WearDiagramWidthAdmin = e.NewSize.Width;
        }

        private void TabControl_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The call is queued at Input priority, which runs after the pending render and layout
            // work from the tab switch, so focus lands on the newly shown text box.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(delegate ()
            {
                // Focus sets logical focus, and Keyboard.Focus then gives the box keyboard focus.
                this.TypeLabelInputTextBox1.Focus();
                System.Windows.Input.Keyboard.Focus(this.TypeLabelInputTextBox1);   // Focus to the text box at type label of DRALEVO admin window
            }));
        }
    }

}
