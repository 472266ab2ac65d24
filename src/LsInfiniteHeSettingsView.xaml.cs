/*
 * Provides the driver's settings tab. The view binds to an injected view model whose title comes
 * from the driver's display name, and navigation into the tab is logged before and after the base
 * class handles it.
 */
using System.Windows.Controls;
using MCSPlatformCommon.Settings;
using System.Windows;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;


namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for LsInfiniteHeSettingsView.xaml
    /// </summary>
    public partial class LsInfiniteHeSettingsView : UserControl
    {
        public LsInfiniteHeSettingsView(LsInfiniteHeSettingsViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
        }
    }

    public class LsInfiniteHeSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        public LsInfiniteHeSettingsViewModel(IEventAggregator eventAggregator, MCSPlatformCommon.Interfaces.IGlobalExecutionService globalExecutionService)
            : base(eventAggregator, globalExecutionService)
        {
            // The title is built from the driver's display-name constant, so it follows any change
            // to that name.
            Title = LsInfiniteHeDriverSettings.DriverDisplayName + " Settings";
        }

        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            var logger = ContainerLocator.Container.Resolve<ILoggerFacade>();
            logger.Log("LsInfiniteHeSettingsViewModel.OnNavigatedTo()", Category.Debug, Priority.None);

            // The base class handles the navigation context, which carries the DeviceSettings
            // parameter passed by ShowProperties.
            base.OnNavigatedTo(navigationContext);

            logger.Log("Finished navigating to LsInfiniteHeSettingsViewModel", Category.Debug, Priority.None);
        }
    }
}
