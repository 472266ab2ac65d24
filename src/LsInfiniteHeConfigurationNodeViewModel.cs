using System;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;

namespace PrisaDex
{
    /// <summary>
    /// Viewmodel for the PrisaDex Infinite Helium Configuration node.
    /// This node is used to configure the Infinite Helium cooling system to a specified state (e.g.: supply gas, warmup).
    /// </summary>
    public class LsInfiniteHeConfigurationNodeViewModel : ProfileNodeViewModelBase<LsInfiniteHeConfigurationNode>
    {
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="helpService">Service giving access to the help system</param>
        public LsInfiniteHeConfigurationNodeViewModel(IHelpService helpService)
            : base(helpService, null)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The PrisaDex Infinite Helium Configuration node being edited by this instance of the viewmodel.
        /// </summary>
        public LsInfiniteHeConfigurationNode Node { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the node is configuring the Infinite Helium system to the supply gas state.
        /// </summary>
        public bool IsSupplyGas
        {
            // The three Is properties act as a radio group over RequestedState. Each one is true
            // for exactly one state.
            get
            {
                return Node.RequestedState == InfiniteHeState.SupplyGas;
            }

            set
            {
                // A false value is ignored. Unchecking one radio button must not change the state;
                // only checking another one does.
                if (value)
                    Node.RequestedState = InfiniteHeState.SupplyGas;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the node is configuring the Infinite Helium system to the supply liquid state.
        /// </summary>
        public bool IsSupplyLiquid
        {
            get
            {
                return Node.RequestedState == InfiniteHeState.SupplyLiquid;
            }

            set
            {
                // Same pattern as IsSupplyGas. Only a true value changes the requested state.
                if (value)
                    Node.RequestedState = InfiniteHeState.SupplyLiquid;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the node is configuring the Infinite Helium system to the warmup state.
        /// </summary>
        public bool IsWarmUp
        {
            get
            {
                return Node.RequestedState == InfiniteHeState.WarmUp;
            }

            set
            {
                // Selecting warm-up makes the generated script call the driver's WarmUp method.
                if (value)
                    Node.RequestedState = InfiniteHeState.WarmUp;
            }
        }

        /// <summary>
        /// Gets the Infinite Helium device type to filter for in the device selection combobox.
        /// </summary>
        public Type DeviceFilterType => typeof(LsInfiniteHeDriver);

        /// <summary>
        /// Gets the help system target used when the user clicks Help in this node view.
        /// </summary>
        public override string HelpTarget => "LsInfiniteHeModule";

        /// <summary>
        /// Gets the help system context used when the user clicks Help in this node view.
        /// </summary>
        public override string HelpContext => "LsInfiniteHeConfiguration.html";

        #endregion

        #region Methods

        /// <summary>
        /// Sets the value of a model edited by this instance of the viewmodel.
        /// </summary>
        /// <param name="model">The new model.</param>
        public override void SetModel(Node model)
        {
            // Node stays null until SetModel runs, so the Is properties must not be read before
            // then. Passing any other node type fails this cast.
            base.SetModel(model);
            Node = (LsInfiniteHeConfigurationNode)model;
        }

        /// <summary>
        /// Sets the value to return to the navigator or return navigator.
        /// </summary>
        /// <param name="navigationReturn">The value to return to the navigator or return navigator.</param>
        protected override void SetNavigationReturnValue(MLInfrastructure.PrismExtensions.NavigationReturnParameter navigationReturn)
        {
            // Returns the viewmodel itself, not the node, to the navigator.
            navigationReturn.ReturnValue = this;
        }

        #endregion
    }
}
