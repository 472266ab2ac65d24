// Stand-in for the host platform's sequence library (PrisaDex.MCSPlatform*), which is not here: only
// the members that src/ calls. Nodes validate for real and write real script text.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using FluentValidation.Results;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Settings;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Enums;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace PrisaDex.MCSPlatform.Interfaces
{
    public interface IHelpService
    {
    }
}

namespace PrisaDex.MCSPlatform.Models
{
    /// <summary>
    /// A step of a sequence.
    /// </summary>
    [DataContract]
    public abstract class Node : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public string Name { get; set; }
        public bool IsBranchNode { get; set; }
        public object Icon { get; set; }
        [DataMember]
        public List<DeviceInfo> DeviceMetadata { get; private set; } = new List<DeviceInfo>();

        /// <summary>
        /// The node's place in its sequence, such as 1.2 for the second step in the first.
        /// </summary>
        public string Address { get; set; } = "1";
        public string ScriptFriendlyAddress => Address.Replace('.', '_');

        /// <summary>
        /// The messages of the last validation.
        /// </summary>
        public IReadOnlyList<string> ValidationErrors { get; private set; } = new string[0];

        public virtual bool CanDelete => false;
        public virtual string Title => Name;

        public void ValidateModel()
        {
            ValidationErrors = Validate().Errors.Select(e => e.ErrorMessage).ToList();
            RaisePropertyChanged(nameof(ValidationErrors));
        }

        /// <summary>
        /// Same type, name and devices.
        /// </summary>
        public virtual bool Equals(Node model)
        {
            return model != null && model.GetType() == GetType() && model.Name == Name
                   && model.DeviceMetadata.Select(d => d.Name).SequenceEqual(DeviceMetadata.Select(d => d.Name));
        }

        public abstract Node CopyNode();
        public abstract void BuildScript(IScriptBuilder scriptBuilder);
        protected abstract ValidationResult Validate();

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            RaisePropertyChanged(((MemberExpression)property.Body).Member.Name);
        }
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Enums
{
    public enum NodeCategory
    {
        Device
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Models
{
    public class ProfileSequence
    {
    }

    public class NodeList
    {
    }

    /// <summary>
    /// What the sequence editor's toolbox shows for a node type.
    /// </summary>
    public class StepNodeInfo
    {
        public StepNodeInfo(Type nodeType, NodeCategory category, string name, string description, string group, string subGroup, object image)
        {
            NodeType = nodeType;
        }

        /// <summary>
        /// The node type that the editor creates; the rest is what its toolbox shows.
        /// </summary>
        public Type NodeType { get; }
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    using PrisaDex.MCSPlatform.Sequence.Models;

    /// <summary>
    /// Gathers the script of a sequence: the main script, where each node stands, and the
    /// subroutines that the nodes add.
    /// </summary>
    public interface IScriptBuilder
    {
        StringBuilder MainScript { get; }
        StringBuilder Subroutines { get; }
        int CurrentIndent { get; }
        void Indent();
        void UnIndent();
    }

    public interface IGeneratedSequenceNodeRegistry
    {
        void Register(StepNodeInfo stepNodeInfo);
    }
}

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    public static class ScriptHelpers
    {
        public const int SpacesPerIndent = 4;

        /// <summary>
        /// One line at the given indent, with its line end.
        /// </summary>
        public static string Indent(string line, int indent)
        {
            return new string(' ', indent * SpacesPerIndent) + line + Environment.NewLine;
        }
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Extensions
{
    public static class NodeExtensions
    {
        /// <summary>
        /// Writes the node's call where the node stands in the main script.
        /// </summary>
        public static void AssembleNodeCode(this Node node, IScriptBuilder scriptBuilder, string call)
        {
            scriptBuilder.MainScript.Append(ScriptHelpers.Indent(call, scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// New entries with the same values.
        /// </summary>
        public static List<DeviceInfo> Copy(this IEnumerable<DeviceInfo> devices)
        {
            return devices.Select(d => new DeviceInfo { Name = d.Name, Invalid = d.Invalid }).ToList();
        }
    }
}

namespace PrisaDex.MCSPlatform.Sequence.ViewModels
{
    /// <summary>
    /// The editor of one node.
    /// </summary>
    public abstract class ProfileNodeViewModelBase<TNode> : BindableBase where TNode : Node
    {
        protected ProfileNodeViewModelBase(IHelpService helpService, IRegionManager regionManager)
        {
        }

        public Node Model { get; private set; }
        public abstract string HelpTarget { get; }
        public abstract string HelpContext { get; }

        public virtual void SetModel(Node model)
        {
            Model = model;
            RaisePropertyChanged(null);
        }

        /// <summary>
        /// The editor hands its result back: the return parameter among the navigation parameters
        /// gets this editor's value.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            var navigationReturn = navigationContext.Parameters.Values.OfType<NavigationReturnParameter>().FirstOrDefault();
            if (navigationReturn != null)
                SetNavigationReturnValue(navigationReturn);
        }

        protected virtual void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = Model;
        }
    }
}

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    /// <summary>
    /// A device's settings tab.
    /// </summary>
    public abstract class DeviceSettingsTabViewModelBase : BindableBase
    {
        private DeviceSettings deviceSettings;

        protected DeviceSettingsTabViewModelBase(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        {
        }

        public string Title { get; set; }

        public DeviceSettings DeviceSettings
        {
            get => deviceSettings;
            private set
            {
                deviceSettings = value;
                RaisePropertyChanged();
            }
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
            DeviceSettings = (DeviceSettings)navigationContext.Parameters["DeviceSettings"];
        }
    }
}
