using System.Windows.Controls;

namespace PrisaDex
{
    /// <summary>
    /// View for the PrisaDex Infinite Helium Configuration node.
    /// </summary>
    public partial class LsInfiniteHeConfigurationNodeView : UserControl
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="vm">The viewmodel for this view.</param>
        public LsInfiniteHeConfigurationNodeView(LsInfiniteHeConfigurationNodeViewModel vm)
        {
            InitializeComponent();
            // The view binds directly to the viewmodel passed in, so bindings resolve against its
            // properties.
            DataContext = vm;
        }
    }
}
