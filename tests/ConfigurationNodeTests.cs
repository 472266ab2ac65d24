/*
 * Tests the Infinite Helium configuration node: its title, its validation messages, the script it
 * writes, copy and equality, and its editor view model. Each test builds a node through Node.
 * Where a test checks script text, it renders the node through Script, so that text comes only
 * from BuildScript writing into a new ScriptBuilder. The culture test switches the thread's
 * culture and restores it in a finally, so later tests on the same thread keep the culture they
 * started with.
 */
using System;
using System.Globalization;
using System.Threading;
using HostStandIns;
using MCSPlatformCommon.Models;
using PrisaDex;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Regions;
using Xunit;

public class ConfigurationNodeTests
{
    /// <summary>
    /// A null device name leaves SelectedInstrument null, which is how these tests model no device
    /// being chosen. Any other name gives a DeviceInfo carrying only that name.
    /// </summary>
    private static LsInfiniteHeConfigurationNode Node(string device, InfiniteHeState state, double settleTime)
    {
        return new LsInfiniteHeConfigurationNode
        {
            SelectedInstrument = device == null ? null : new DeviceInfo { Name = device },
            RequestedState = state,
            SettleTimeInSeconds = settleTime
        };
    }

    /// <summary>
    /// A fresh builder on each call gives two calls on the same node two separate texts, not one
    /// appended to the other.
    /// </summary>
    private static string Script(Node node)
    {
        var scriptBuilder = new ScriptBuilder();
        node.BuildScript(scriptBuilder);
        return scriptBuilder.ToString();
    }

    [Fact]
    public void ANodeWritesItsTitleAndItsSubroutine()
    {
        var node = Node("MyHelium", InfiniteHeState.SupplyLiquid, 2.5);

        Assert.Equal("'MyHelium' to Supply Liquid", node.Title);
        Assert.Empty(node.ValidationErrors);
        // The call comes before the Sub that it names, followed by a blank line. The settle time
        // 2.5 becomes the argument of SupplyLiquid, and the status bar is cleared after the device
        // call.
        var expected = string.Join(Environment.NewLine,
            "ConfigureLsInfiniteHe_1()",
            "",
            "Sub ConfigureLsInfiniteHe_1()",
            "    Script.UpdateStatusBar(\"Changing MyHelium to Supply Liquid.\")",
            "    MyHelium.SupplyLiquid(2.5)",
            "    Script.UpdateStatusBar(string.Empty)",
            "End Sub",
            "");
        Assert.Equal(expected, Script(node));
        // WarmUp is written with no argument, so the settle time does not reach every driver call.
        Assert.Contains("    MyHelium.WarmUp()" + Environment.NewLine, Script(Node("MyHelium", InfiniteHeState.WarmUp, 0)));
    }

    [Fact]
    public void ValidationNamesEachFaultAndAllowsZeroSettleTime()
    {
        // Each fault gives exactly one message: no device chosen, a device flagged Invalid, or a
        // negative settle time. A settle time of exactly 0 passes.
        Assert.Equal(new[] { "Infinite Helium device not selected" }, Node(null, InfiniteHeState.SupplyGas, 1).ValidationErrors);
        var absent = Node(null, InfiniteHeState.SupplyGas, 1);
        // The device is replaced after construction, so the not-selected check passes and only the
        // not-present check fails.
        absent.SelectedInstrument = new DeviceInfo { Name = "Gone", Invalid = true };
        Assert.Equal(new[] { "Infinite Helium device not present" }, absent.ValidationErrors);
        Assert.Equal(new[] { "Settle time must not be negative." }, Node("MyHelium", InfiniteHeState.SupplyGas, -1).ValidationErrors);
        Assert.Empty(Node("MyHelium", InfiniteHeState.SupplyGas, 0).ValidationErrors);
    }

    [Fact]
    public void ACopyIsEqualWithItsOwnDevicesAndEqualsTellsStateAndSettleTimeApart()
    {
        var node = Node("MyHelium", InfiniteHeState.WarmUp, 3);
        var copy = (LsInfiniteHeConfigurationNode)node.CopyNode();

        Assert.True(node.Equals(copy));
        // Nulling the copy's device leaves the original's device in place, which shows CopyNode
        // returned a separate node object.
        copy.SelectedInstrument = null;
        Assert.Equal("MyHelium", node.SelectedInstrument.Name);
        // The device name stays the same while first the state (WarmUp to SupplyGas) and then the
        // settle time (3 to 4) differ; each difference alone makes Equals false.
        Assert.False(node.Equals(Node("MyHelium", InfiniteHeState.SupplyGas, 3)));
        Assert.False(node.Equals(Node("MyHelium", InfiniteHeState.WarmUp, 4)));
    }

    [Fact]
    public void AStateWithNoDriverMethodStopsTheScript()
    {
        // Cooldown has no driver method for the node to call, so BuildScript throws instead of
        // writing a line.
        Assert.Throws<InvalidOperationException>(() => Script(Node("MyHelium", InfiniteHeState.Cooldown, 1)));
    }

    [Fact]
    public void TheScriptDoesNotDependOnTheUsersCulture()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            // Under de-DE, 2.5 would format as "2,5"; the script must still contain "2.5", so the
            // settle time is written without the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            Assert.Contains("MyHelium.SupplyGas(2.5)", Script(Node("MyHelium", InfiniteHeState.SupplyGas, 2.5)));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TheEditorsRadioGroupSelectsOnTrueOnlyAndHandsBackItself()
    {
        var viewModel = new LsInfiniteHeConfigurationNodeViewModel(null);
        viewModel.SetModel(Node("MyHelium", InfiniteHeState.SupplyGas, 1));

        // Setting one flag true sets RequestedState, and the other flags then read false.
        viewModel.IsWarmUp = true;
        Assert.Equal(InfiniteHeState.WarmUp, viewModel.Node.RequestedState);
        Assert.True(viewModel.IsWarmUp);
        Assert.False(viewModel.IsSupplyGas);
        // Setting flags to false changes nothing: RequestedState stays WarmUp, so the group cannot
        // be left with no state selected.
        viewModel.IsWarmUp = false;
        viewModel.IsSupplyLiquid = false;
        Assert.Equal(InfiniteHeState.WarmUp, viewModel.Node.RequestedState);
        viewModel.IsSupplyLiquid = true;
        Assert.True(viewModel.IsSupplyLiquid);

        var navigationReturn = new NavigationReturnParameter();
        // The caller's NavigationReturnParameter travels under the key "Return"; on leaving, the
        // view model stores itself in its ReturnValue.
        viewModel.OnNavigatedFrom(new NavigationContext(new NavigationParameters { { "Return", navigationReturn } }));
        Assert.Same(viewModel, navigationReturn.ReturnValue);
    }
}
