/*
 * Tests the simulator's state machine, which moves only when the ManualTimer is raised, one step
 * per Raise. xUnit builds a new class instance for each test, so every test starts with its own
 * timer and simulator. GoToState begins a transition at once and later ticks carry it through the
 * intermediate states. ForceState is checked to settle on the next tick, and a rejected request
 * throws without disturbing any transition already running.
 */
using System;
using System.Collections.Generic;
using PrisaDex;
using PrisaDex.MLInfrastructure.Interfaces;
using Xunit;

public class SimulatorTests
{
    /// <summary>
    /// A timer whose ticks the test raises.
    /// </summary>
    internal class ManualTimer : ITimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public event EventHandler Tick;
        /// <summary>
        /// Start and Stop only flip IsEnabled; ticks come only from Raise.
        /// </summary>
        public void Start() => IsEnabled = true;
        public void Stop() => IsEnabled = false;
        public void Raise() => Tick?.Invoke(this, EventArgs.Empty);
    }

    private readonly ManualTimer timer = new ManualTimer();
    private readonly LsInfiniteHeSimulator simulator;

    public SimulatorTests()
    {
        simulator = new LsInfiniteHeSimulator(timer);
    }

    /// <summary>
    /// Ticks until the transition ends; the states it passed, each once.
    /// </summary>
    private InfiniteHeState[] TickUntilSettled()
    {
        // The list starts with the state read just after the request, Cooldown in the first test.
        // The loop stops after 10000 ticks, so a transition that never ends fails the assertion
        // instead of hanging.
        var passed = new List<InfiniteHeState> { simulator.State };
        for (int tick = 0; simulator.IsChanging && tick < 10000; tick++)
        {
            timer.Raise();
            // A state is recorded only while IsChanging is still true. The target therefore
            // appears in the result only if the simulator sits in it for at least one tick before
            // the change ends.
            if (simulator.IsChanging && passed[passed.Count - 1] != simulator.State)
                passed.Add(simulator.State);
        }

        Assert.False(simulator.IsChanging);
        return passed.ToArray();
    }

    private void AssertReadingsOn(InfiniteHeState state)
    {
        // Temperatures are compared within 0.021 K and pressures within 0.0011, while pump speed
        // and needle valve must match the state's target exactly.
        var target = simulator.SimulatedStates[state];
        Assert.Equal(target.FirstStageTemperature, simulator.FirstStageTemperature.InKelvin, 0.021);
        Assert.Equal(target.SecondStageTemperature, simulator.SecondStageTemperature.InKelvin, 0.021);
        Assert.Equal(target.ReturnPressure, simulator.ReturnPressure, 0.0011);
        Assert.Equal(target.DumpPressure, simulator.DumpPressure, 0.0011);
        Assert.Equal(target.PumpSpeed, simulator.PumpSpeed);
        Assert.Equal(target.NeedleValve, simulator.NeedleValve);
    }

    [Fact]
    public void SupplyLiquidFromStandbyPassesCooldownAndCondense()
    {
        simulator.GoToState(InfiniteHeState.SupplyLiquid);

        // IsChanging is true right after the request, before any tick.
        Assert.True(simulator.IsChanging);
        var passed = TickUntilSettled();
        Assert.Equal(new[] { InfiniteHeState.Cooldown, InfiniteHeState.Condense, InfiniteHeState.SupplyLiquid }, passed);
        Assert.Equal(InfiniteHeState.SupplyLiquid, simulator.State);
        AssertReadingsOn(InfiniteHeState.SupplyLiquid);
    }

    [Fact]
    public void ARejectedRequestChangesNothing()
    {
        simulator.ForceState(InfiniteHeState.Manual);
        // From Manual, SupplyGas is refused; five further ticks leave the state Manual and no
        // transition running.
        Assert.Throws<InvalidOperationException>(() => simulator.GoToState(InfiniteHeState.SupplyGas));
        for (int tick = 0; tick < 5; tick++)
            timer.Raise();
        Assert.Equal(InfiniteHeState.Manual, simulator.State);
        Assert.False(simulator.IsChanging);

        // Rejected midway, the earlier request goes on to its end.
        simulator.ForceState(InfiniteHeState.Standby);
        simulator.GoToState(InfiniteHeState.SupplyLiquid);
        // The second request is refused while the first is under way, and the state is already
        // Cooldown straight after the first request.
        Assert.Throws<InvalidOperationException>(() => simulator.GoToState(InfiniteHeState.CollectGas));
        Assert.Equal(InfiniteHeState.Cooldown, simulator.State);
        Assert.Equal(new[] { InfiniteHeState.Cooldown, InfiniteHeState.Condense, InfiniteHeState.SupplyLiquid }, TickUntilSettled());
    }

    [Fact]
    public void ForceStateSnapsTheReadingsOnTheNextTick()
    {
        simulator.ForceState(InfiniteHeState.Manual);
        // A single tick after ForceState ends the change and snaps every reading to the state's
        // targets.
        timer.Raise();

        Assert.False(simulator.IsChanging);
        AssertReadingsOn(InfiniteHeState.Manual);
    }

    [Fact]
    public void StandbyFromSupplyGasPassesCollectGasAndWarmUp()
    {
        simulator.ForceState(InfiniteHeState.SupplyGas);
        // This tick lets the forced state settle, as ForceState does in one tick, before the new
        // request starts.
        timer.Raise();
        simulator.GoToState(InfiniteHeState.Standby);

        Assert.Equal(new[] { InfiniteHeState.CollectGas, InfiniteHeState.WarmUp, InfiniteHeState.Standby }, TickUntilSettled());
        AssertReadingsOn(InfiniteHeState.Standby);
    }

    [Fact]
    public void ConnectedStartsAndStopsTheTimer()
    {
        // Connecting starts the timer and disconnecting stops it, so the simulator only advances
        // while connected.
        simulator.Connected = true;
        Assert.True(timer.IsEnabled);
        simulator.Connected = false;
        Assert.False(timer.IsEnabled);
    }
}
