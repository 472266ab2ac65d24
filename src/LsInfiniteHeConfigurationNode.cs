using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Models;
using PrisaDex.MLInfrastructure;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace PrisaDex
{
    /// <summary>
    /// The node model for the PrisaDex Infinite Helium Configuration.
    /// This node is used to configure the Infinite Helium cooling system to a specified state (e.g.: supply gas, warmup).
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class LsInfiniteHeConfigurationNode: Node
    {
        #region Node name

        /// <summary>
        /// Name of this configuration node type.
        /// </summary>
        public new const string NodeName = "PrisaDex Infinite Helium Configuration";

        #endregion

        #region Constants

        /// <summary>
        /// Default settle time of 20 s. IsDefault compares against it, so changing it changes which
        /// saved nodes count as default.
        /// </summary>
        private const double DefaultSettleTimeInSeconds = 20.0;
        /// <summary>
        /// The default Infinite Helium system state when a Infinite Helium configuration node is first created.
        /// </summary>
        private const InfiniteHeState DefaultRequestedState = InfiniteHeState.SupplyGas;

        #endregion

        #region Fields

        /// <summary>
        /// One validator per node, reused by every ValidateModel call.
        /// </summary>
        private readonly LsInfiniteHeConfigurationNodeValidator validator;
        private InfiniteHeState requestedState;
        private double settleTimeInSeconds;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public LsInfiniteHeConfigurationNode()
        {
            // The validator is created before any property is set, because the setters below call
            // ValidateModel.
            validator = new LsInfiniteHeConfigurationNodeValidator();

            Name = NodeName;
            IsBranchNode = false;
            Icon = ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence", "ConfigurationNode.png");
            // The state setter returns early when the value is unchanged. Assigning here still
            // raises the title notification once, because the enum field starts at its zero value.
            RequestedState = DefaultRequestedState;
            SettleTimeInSeconds = DefaultSettleTimeInSeconds;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The Infinite Helium device selected by the user.
        /// </summary>
        public DeviceInfo SelectedInstrument
        {
            // The node holds at most one device. DeviceMetadata is the backing store, and its
            // first entry is the selected instrument.
            get { return DeviceMetadata.FirstOrDefault(); }
            set
            {
                // Clear before adding keeps the list at zero or one entry. Assigning null leaves
                // it empty, which fails the "device not selected" rule.
                DeviceMetadata.Clear();
                if (value != null)
                    DeviceMetadata.Add(value);

                // Revalidate on every selection change, because both device rules depend on
                // DeviceMetadata.
                ValidateModel();
                RaisePropertyChanged();
                // Title includes the instrument name, so it must refresh with the selection.
                RaisePropertyChanged(() => Title);
            }
        }

        /// <summary>
        /// The Infinite Helium operating mode the driver will be configured to.
        /// </summary>
        [DataMember]
        public InfiniteHeState RequestedState
        {
            get { return requestedState; }
            set
            {
                // The early return avoids change notifications when a radio button re-sends the
                // current value.
                if (value == requestedState)
                    return;

                requestedState = value;
                RaisePropertyChanged();
                // Title includes the requested state's description.
                RaisePropertyChanged(() => Title);
            }
        }

        /// <summary>
        /// The time to wait after the instrument first reaches the requested state.
        /// </summary>
        [DataMember]
        public double SettleTimeInSeconds
        {
            get { return settleTimeInSeconds; }
            set
            {
                // An exact double comparison is enough here. It only suppresses redundant
                // notifications and revalidation.
                if (value.Equals(settleTimeInSeconds))
                    return;

                settleTimeInSeconds = value;
                RaisePropertyChanged();
                // Revalidate so that a negative value shows the validator message immediately.
                ValidateModel();
            }
        }

        /// <summary>
        /// The Infinite Helium configuration node can be deleted from the sequence.
        /// </summary>
        public override bool CanDelete => true;

        /// <summary>
        /// Gets a value indicating whether this node has meaningful content.
        /// </summary>
        public bool IsDefault => RequestedState == DefaultRequestedState && MathHelper.AreEqual(SettleTimeInSeconds, DefaultSettleTimeInSeconds);

        /// <summary>
        /// The default name of the Infinite Helium instrument used.
        /// </summary>
        public string DefaultInstrumentName => "LsInfiniteHe";

        /// <summary>
        /// The title of this instance of a Infinite Helium configuration node.
        /// </summary>
        public override string Title
        {
            // Example: with no device selected and SupplyGas requested, this reads "'LsInfiniteHe'
            // to " followed by the state's description.
            get { return $"'{InstrumentName}' to {RequestedState.GetDescription()}"; }
        }

        /// <summary>
        /// Falls back to the default name when nothing is selected, so Title never throws.
        /// </summary>
        private string InstrumentName => SelectedInstrument?.Name ?? DefaultInstrumentName;

        #endregion

        #region Methods

        /// <summary>
        /// Creates a copy of this node.
        /// </summary>
        /// <returns>Returns the copied node.</returns>
        public override Node CopyNode()
        {
            // The copy starts with default values, then takes this node's state and settle time
            // through the setters. The device list is filled separately below.
            var configNode = new LsInfiniteHeConfigurationNode
            {
                RequestedState = RequestedState,
                SettleTimeInSeconds = SettleTimeInSeconds
            };
            // The copy gets its own list entries from DeviceMetadata.Copy(), so clearing the
            // copy's selection leaves this node's list unchanged.
            configNode.DeviceMetadata.AddRange(DeviceMetadata.Copy());
            return configNode;
        }

        /// <summary>
        /// Determines whether the specified node is equal to this node.
        /// </summary>
        /// <param name="model">The node to compare to.</param>
        /// <returns>Returns a Boolean indicating whether the nodes are equivalent.</returns>
        public override bool Equals(Node model)
        {
            // The type-specific fields are compared only once the base comparison succeeds.
            if (base.Equals(model) == false)
                return false;

            var node = (LsInfiniteHeConfigurationNode)model;
            return base.Equals(model) && RequestedState == node.RequestedState && MathHelper.AreEqual(SettleTimeInSeconds, node.SettleTimeInSeconds);
        }

        /// <summary>
        /// Determines whether the specified node is equal to this node.
        /// </summary>
        /// <param name="other">The node to compare to.</param>
        /// <returns>Returns a Boolean indicating whether the nodes are equivalent.</returns>
        public bool Equals(LsInfiniteHeConfigurationNode other)
        {
            return Equals((Node)other);
        }

        /// <summary>
        /// Adds script code to execute this node's actions.
        /// </summary>
        /// <param name="scriptBuilder">The script builder that will be consolidating script code from all the nodes.</param>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // Each state maps to the name of the matching driver method. Using nameof keeps the
            // generated script in step if a method is renamed.
            string infiniteHeStateCommand;
            switch (RequestedState)
            {
                case InfiniteHeState.SupplyGas:
                    infiniteHeStateCommand = nameof(LsInfiniteHeDriver.SupplyGas);
                    break;
                case InfiniteHeState.WarmUp:
                    infiniteHeStateCommand = nameof(LsInfiniteHeDriver.WarmUp);
                    break;
                case InfiniteHeState.SupplyLiquid:
                    infiniteHeStateCommand = nameof(LsInfiniteHeDriver.SupplyLiquid);
                    break;
                default:
                    // Any state without a driver method here, including future enum values, stops
                    // script generation.
                    throw new InvalidOperationException("Invalid state!");
            }

            // A settle time of 0 produces an empty argument list, so the driver's default of 0
            // applies and no settle wait is made. Example: 20.0 produces "20" in the script. The
            // number is written invariant, so a comma-decimal culture can't split it in two.
            string settleTimeInSeconds = SettleTimeInSeconds > 0 ? SettleTimeInSeconds.ToString(CultureInfo.InvariantCulture) : string.Empty;

            // ScriptFriendlyAddress makes the subroutine name unique per node. Example: Configure
            // LsInfiniteHe_<address>().
            string configureMethodName = $"Configure{DefaultInstrumentName}_{ScriptFriendlyAddress}()";

            // Emits the call to the subroutine at this node's position in the main script. The
            // subroutine body is written below.
            this.AssembleNodeCode(scriptBuilder, configureMethodName);

            var sub = scriptBuilder.Subroutines;
            sub.AppendLine();
            sub.AppendLine($"Sub {configureMethodName}");
            scriptBuilder.Indent();
            // SelectedInstrument is dereferenced here and in the call line, so a device must be
            // selected before a script is built.
            string message = $"Changing {SelectedInstrument.Name} to {RequestedState.GetDescription()}.";
            // Shows progress in the status bar while the driver call blocks, then clears it after
            // the call returns.
            sub.Append(ScriptHelpers.Indent($"Script.UpdateStatusBar(\"{message}\")", scriptBuilder.CurrentIndent));
            // Produces, for example, "MyDevice.SupplyGas(20)", where MyDevice is the selected
            // instrument name used as a script object.
            sub.Append(ScriptHelpers.Indent($"{SelectedInstrument.Name}.{infiniteHeStateCommand}({settleTimeInSeconds})", scriptBuilder.CurrentIndent));
            sub.Append(ScriptHelpers.Indent("Script.UpdateStatusBar(string.Empty)", scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            sub.AppendLine("End Sub");
        }

        /// <summary>
        /// Validates this node
        /// </summary>
        /// <returns>The validation result.</returns>
        protected override ValidationResult Validate()
        {
            // FluentValidation evaluates all three rules defined in BuildRules.
            return validator.Validate(this);
        }

        #endregion
    }

    /// <summary>
    /// Class used to validate a PrisaDex Infinite Helium Configuration node model.
    /// </summary>
    public class LsInfiniteHeConfigurationNodeValidator : AbstractValidator<LsInfiniteHeConfigurationNode>
    {
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public LsInfiniteHeConfigurationNodeValidator()
        {
            BuildRules();
        }

        #endregion

        #region Methods

        private void BuildRules()
        {
            // Requires exactly the single selected device that the SelectedInstrument setter
            // maintains.
            RuleFor(n => n.DeviceMetadata.Count)
                .Must(count =>
                      {
                          return count > 0;
                      })
                .WithMessage("Infinite Helium device not selected");

            // Only checked when a device exists, so an empty selection reports only "not selected"
            // rather than both messages.
            RuleFor(n => n.SelectedInstrument)
				.Must(selected => !selected.Invalid)
				.When(node => node.SelectedInstrument != null && node.DeviceMetadata.Count > 0)
				.WithMessage("Infinite Helium device not present");

			// Zero is allowed and means no settle wait after the state is reached.
			RuleFor(n => n.SettleTimeInSeconds)
				.GreaterThanOrEqualTo(0)
				.WithMessage("Settle time must not be negative.");
        }

        #endregion
    }
}
