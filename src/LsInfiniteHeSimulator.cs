/*
 * Simulates a device whose readings (two stage temperatures, two pressures, a pump speed and a
 * needle valve position) follow a state machine stepped by an injected timer. GoToState checks a
 * request against the current origin state, builds a stack of intermediate legs ending in the
 * target, and makes the first leg the current State. Each 250 ms tick either holds the current
 * state's target readings with small random noise, or ramps every reading toward the current leg's
 * targets and pops the next leg once all of them arrive. ForceState jumps straight to a state, and
 * setting Connected starts or stops the ticks.
 */
using System;
using System.Collections.Generic;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using SciChart.Core.Extensions;

namespace PrisaDex
{
	public sealed class LsInfiniteHeSimulator
	{
		/// <summary>
		/// The ramp constants apply per tick, so at four ticks a second a temperature moves 10 K/s
		/// and a pressure 3108 Pa/s.
		/// </summary>
		public const int TimerIntervalInMilliseconds = 250;
		public const double TemperatureRampDegreesPerTick = 2.5;
		public const double PressureRampPascalsPerTick = 777;
		public const double PumpSpeedRampHzPerTick = 83;
		public const int NeedleValveDegreesPerTick = 77;

		/// <summary>
		/// Shared by every instance. Random is not thread-safe, so all access goes through
		/// RandomNumber under RandomLock.
		/// </summary>
		private static readonly Random RandomGenerator = new Random();
		private static readonly object RandomLock = new object();

		private readonly ITimer simulatorTimer;
		/// <summary>
		/// Pending legs of the current request, top first, with the requested target at the bottom.
		/// It is empty once the last leg has become the current State, even while that leg is still
		/// ramping.
		/// </summary>
		private readonly Stack<InfiniteHeState> stateTransitionStack;

		private double firstStageTemperature;
		private double secondStageTemperature;
		/// <summary>
		/// Origin of the request under way. It equals State only when the simulator is settled, and
		/// each tick uses that to choose between ramping and holding.
		/// </summary>
		private InfiniteHeState fromState;
		/// <summary>
		/// Re-entry guard for SimulatorTimer_Tick.
		/// </summary>
		private bool inTick;

		public LsInfiniteHeSimulator(ITimer simulatorTimer)
		{
			this.stateTransitionStack = new Stack<InfiniteHeState>();

			// Targets are listed as first-stage K, second-stage K, return Pa, dump Pa, pump Hz and
			// needle valve. Each tick looks up State here, so only these eight states can be held
			// or ramped.
			this.SimulatedStates = new Dictionary<InfiniteHeState, SimulatedState>
				{{InfiniteHeState.Standby, new SimulatedState(295, 295, 125000, 125000, 0, 0)},
					{InfiniteHeState.Cooldown, new SimulatedState(50, 3.7, 3500, 100000, 200, 1800)},
					{InfiniteHeState.SupplyGas, new SimulatedState(50, 3.7, 3500, 100000, 180, 1800)},
					{InfiniteHeState.Condense, new SimulatedState(45, 3.7, 2250, 90000, 210, 0)},
					{InfiniteHeState.SupplyLiquid, new SimulatedState(50, 3.7, 3000, 80000, 195, 55)},
					{InfiniteHeState.CollectGas, new SimulatedState(40, 5, 4000, 125000, 140, 1800)},
					{InfiniteHeState.WarmUp, new SimulatedState(295, 295, 125000, 125000, 0, 0)},
					{InfiniteHeState.Manual, new SimulatedState(169, 142, 115000, 60000, 169, 1690)}};

			// The simulator starts settled in Standby, with readings equal to its targets and no
			// noise.
			this.State = InfiniteHeState.Standby;
			this.fromState = InfiniteHeState.Standby;

			SimulatedState state = this.SimulatedStates[InfiniteHeState.Standby];

			this.firstStageTemperature = state.FirstStageTemperature;
			this.secondStageTemperature = state.SecondStageTemperature;
			this.ReturnPressure = state.ReturnPressure;
			this.DumpPressure = state.DumpPressure;
			this.PumpSpeed = state.PumpSpeed;
			this.NeedleValve = state.NeedleValve;

			// The timer is configured here but not started. Setting Connected to true starts it.
			this.simulatorTimer = simulatorTimer;
			this.simulatorTimer.Interval = TimeSpan.FromMilliseconds(TimerIntervalInMilliseconds);
			this.simulatorTimer.Tick += this.SimulatorTimer_Tick;
		}

		public IReadOnlyDictionary<InfiniteHeState, SimulatedState> SimulatedStates { get; }

		public bool Connected
		{
			// Connected mirrors the timer, so stopping it freezes every reading and any ramp until
			// the timer restarts.
			get => this.simulatorTimer.IsEnabled;
			set
			{
				if (value)
				{
					this.simulatorTimer.Start();
				}
				else
				{
					this.simulatorTimer.Stop();
				}
			}
		}

		public InfiniteHeState State { get; private set; }
		/// <summary>
		/// True while a request is still being worked through, including its final leg, because
		/// fromState only catches up when that leg completes.
		/// </summary>
		public bool IsChanging => this.State != this.fromState;
		public Temperature FirstStageTemperature => Temperature.Kelvin(this.firstStageTemperature);
		public Temperature SecondStageTemperature => Temperature.Kelvin(this.secondStageTemperature);
		public double ReturnPressure { get; private set; }
		public double DumpPressure { get; private set; }
		public double PumpSpeed { get; private set; }
		public double NeedleValve { get; private set; }

		/// <summary>
		/// Uniform in [0, 1). NoisyTemperature and NoisyPressure map it to a symmetric offset.
		/// </summary>
		private static double RandomNumber
		{
			get
			{
				lock (RandomLock)
				{
					return RandomGenerator.NextDouble();
				}
			}
		}

		/// <summary>
		/// From Standby, a request for SupplyLiquid pushes SupplyLiquid, then Condense, then
		/// Cooldown, and Cooldown is popped into State. Ticks then ramp to Cooldown, then Condense,
		/// then SupplyLiquid. A request for the state already settled leaves no legs and keeps the
		/// simulator settled.
		/// </summary>
		public void GoToState(InfiniteHeState state)
		{
			void CheckForValidTransitionAndSetTransitionStack()
			{
				// Switches on the origin just set by UpdateFromState. Intermediate legs go on top
				// of the already-pushed target, last leg first, so they pop in travel order. Any
				// origin not listed here, such as Manual after ForceState, rejects every request.
				switch (this.fromState)
				{
					case InfiniteHeState.WarmUp:
					case InfiniteHeState.Standby:
						switch (state)
						{
							case InfiniteHeState.Standby:
								break;
							case InfiniteHeState.SupplyGas:
								this.stateTransitionStack.Push(InfiniteHeState.Cooldown);
								break;
							case InfiniteHeState.SupplyLiquid:
								this.stateTransitionStack.Push(InfiniteHeState.Condense);
								this.stateTransitionStack.Push(InfiniteHeState.Cooldown);
								break;
							default:
								throw new InvalidOperationException($"Cannot transition from {this.State} to {state}");
						}

						break;
					case InfiniteHeState.SupplyGas:
					case InfiniteHeState.Condense:
					case InfiniteHeState.SupplyLiquid:
						switch (state)
						{
							case InfiniteHeState.SupplyGas:
								break;
							case InfiniteHeState.SupplyLiquid:
								break;
							// Returning to Standby from a running state passes through CollectGas
							// and then WarmUp.
							case InfiniteHeState.Standby:
								this.stateTransitionStack.Push(InfiniteHeState.WarmUp);
								this.stateTransitionStack.Push(InfiniteHeState.CollectGas);
								break;
							default:
								throw new InvalidOperationException($"Cannot transition from {this.fromState} to {state}");
						}

						break;
					case InfiniteHeState.Cooldown:
						switch (state)
						{
							case InfiniteHeState.SupplyGas:
								break;
							case InfiniteHeState.SupplyLiquid:
								this.stateTransitionStack.Push(InfiniteHeState.Condense);
								break;
							case InfiniteHeState.Standby:
								this.stateTransitionStack.Push(InfiniteHeState.WarmUp);
								break;
							default:
								throw new InvalidOperationException($"Cannot transition from {this.State} to {state}");
						}

						break;
					case InfiniteHeState.CollectGas:
						switch (state)
						{
							case InfiniteHeState.SupplyGas:
								break;
							case InfiniteHeState.SupplyLiquid:
								this.stateTransitionStack.Push(InfiniteHeState.Condense);
								break;
							case InfiniteHeState.Standby:
								this.stateTransitionStack.Push(InfiniteHeState.WarmUp);
								break;
							default:
								throw new InvalidOperationException($"Cannot transition from {this.State} to {state}");
						}

						break;
					default:
						throw new InvalidOperationException($"Cannot transition directly to {state}");
				}
			}

			void UpdateFromState()
			{
				this.fromState = this.State;
				this.stateTransitionStack.Clear();
			}

			InfiniteHeState previousFromState = this.fromState;
			// Stack.ToArray lists the legs top first. The restore loop below pushes them back from
			// the end, so the original order returns.
			InfiniteHeState[] previousLegs = this.stateTransitionStack.ToArray();

			// This must run before the push. It makes the current state the request's origin, and
			// it drops any legs left over from an earlier request.
			UpdateFromState();
			// The target goes in first so that it sits at the bottom, under any legs the check
			// adds.
			this.stateTransitionStack.Push(state);
			try
			{
				CheckForValidTransitionAndSetTransitionStack();
			}
			catch (InvalidOperationException)
			{
				// A rejected request leaves the simulator as it was: the origin and the legs of an
				// earlier request come back, and the rejected target is dropped.
				this.fromState = previousFromState;
				this.stateTransitionStack.Clear();
				for (int i = previousLegs.Length - 1; i >= 0; i--)
				{
					this.stateTransitionStack.Push(previousLegs[i]);
				}

				throw;
			}

			// State becomes the first leg, or the target itself when no legs were added. Readings
			// are not touched here, so the next tick ramps from where they are.
			this.State = this.stateTransitionStack.Pop();
		}

		/// <summary>
		/// Jumps with no ramp and no validity check. With State equal to fromState and no legs
		/// left, the next tick holds the new state's targets, so the readings snap to them at once.
		/// </summary>
		public void ForceState(InfiniteHeState state)
		{
			this.fromState = state;
			this.stateTransitionStack.Clear();
			this.State = state;
		}

		private static double NoisyTemperature(double baseTemperature)
		{
			// An offset in [-0.02, 0.02) K.
			double noise = (RandomNumber - 0.5) * 2 / 50;
			return baseTemperature + noise;
		}

		private static double NoisyPressure(double basePressure)
		{
			// An offset in [-0.001, 0.001) Pa.
			double noise = (RandomNumber - 0.5) * 2 / 1000;
			return basePressure + noise;
		}

		private void SimulatorTimer_Tick(object sender, EventArgs e)
		{
			// A tick that arrives while another is still running is dropped rather than nested.
			if (this.inTick)
			{
				return;
			}

			try
			{
				this.inTick = true;
				// The simulator counts as settled only when the origin has caught up and no legs
				// remain. Otherwise the current leg is still ramping.
				if (this.State == this.fromState && this.stateTransitionStack.IsEmpty())
				{
					UpdateSteadyState();
				}
				else
				{
					ContinueStateTransition();
				}
			}
			finally
			{
				this.inTick = false;
			}

			void UpdateSteadyState()
			{
				// Noise is added to the targets rather than accumulated, so held readings stay
				// within the noise band around each target. Pump speed and needle valve are held
				// exactly.
				SimulatedState state = this.SimulatedStates[this.State];
				this.firstStageTemperature = NoisyTemperature(state.FirstStageTemperature);
				this.secondStageTemperature = NoisyTemperature(state.SecondStageTemperature);
				this.ReturnPressure = NoisyPressure(state.ReturnPressure);
				this.DumpPressure = NoisyPressure(state.DumpPressure);
				this.PumpSpeed = state.PumpSpeed;
				this.NeedleValve = state.NeedleValve;
			}

			// fromState stays at the origin of the whole request until the last leg finishes.
			// Every leg's ramp starts from the current readings, so a later leg, or a request made
			// while a ramp is still under way, moves on from where the values are.
			void ContinueStateTransition()
			{
				SimulatedState state = this.SimulatedStates[this.State];

				// IncrementValue clears this flag for any reading still short of its target, so a
				// leg finishes only when all six readings have arrived. For Standby to Cooldown
				// the slowest is return pressure; second stage takes 117 ticks, dump pressure 33,
				// needle valve 24 and pump speed 3.
				bool complete = true;

				// Steps toward the target and clamps at it. If the current value and target are
				// equal, it returns the target at once. For example, a Standby to Cooldown first
				// stage goes from 295 to 50 K in 245 / 2.5 = 98 ticks, about 24.5 s. Return pressure
				// goes from 125000 to 3500 Pa in 157 ticks, since 121500 / 777 is about 156.4.
				double IncrementValue(double startingValue, double endingValue, double currentValue, double tickIncrement)
				{
					if (MathHelper.AreEqual(startingValue, endingValue))
					{
						return endingValue;
					}

					if (startingValue > endingValue)
					{
						currentValue -= tickIncrement;
						if (currentValue < endingValue)
						{
							currentValue = endingValue;
						}
						else
						{
							complete = false;
						}

						return currentValue;
					}

					// A value that lands exactly on its target still clears complete. On the next
					// tick the equality check returns it unchanged without touching complete, so
					// an exact landing costs one extra tick.
					currentValue += tickIncrement;
					if (currentValue > endingValue)
					{
						currentValue = endingValue;
					}
					else
					{
						complete = false;
					}

					return currentValue;
				}

				this.firstStageTemperature =
					NoisyTemperature(IncrementValue(this.firstStageTemperature, state.FirstStageTemperature, this.firstStageTemperature,
						TemperatureRampDegreesPerTick));
				this.secondStageTemperature =
					NoisyTemperature(IncrementValue(this.secondStageTemperature, state.SecondStageTemperature, this.secondStageTemperature,
						TemperatureRampDegreesPerTick));
				this.ReturnPressure = NoisyPressure(IncrementValue(this.ReturnPressure, state.ReturnPressure, this.ReturnPressure, PressureRampPascalsPerTick));
				this.DumpPressure = NoisyPressure(IncrementValue(this.DumpPressure, state.DumpPressure, this.DumpPressure, PressureRampPascalsPerTick));
				this.PumpSpeed = IncrementValue(this.PumpSpeed, state.PumpSpeed, this.PumpSpeed, PumpSpeedRampHzPerTick);
				// The result is cast to int. The needle valve targets and step are whole numbers,
				// so for readings that start from those targets the truncation drops nothing.
				this.NeedleValve = (int)IncrementValue(this.NeedleValve, state.NeedleValve, this.NeedleValve, NeedleValveDegreesPerTick);

				if (complete)
				{
					if (this.stateTransitionStack.Count > 0)
					{
						// More legs remain, so the next one becomes State and ramps from the
						// current readings on the following tick.
						this.State = this.stateTransitionStack.Pop();
					}
					else
					{
						// The last leg is done: the origin catches up, IsChanging turns false, and
						// later ticks hold this state.
						this.fromState = this.State;
					}
				}
			}
		}

		/// <summary>
		/// Target readings for one state, which cannot change once built.
		/// </summary>
		public class SimulatedState
		{
			public SimulatedState(double firstStageTemperature, double secondStageTemperature, double returnPressure, double dumpPressure, double pumpSpeed,
				int needleValve)
			{
				this.FirstStageTemperature = firstStageTemperature;
				this.SecondStageTemperature = secondStageTemperature;
				this.ReturnPressure = returnPressure;
				this.DumpPressure = dumpPressure;
				this.PumpSpeed = pumpSpeed;
				this.NeedleValve = needleValve;
			}

			public double FirstStageTemperature { get; }
			public double SecondStageTemperature { get; }
			public double ReturnPressure { get; }
			public double DumpPressure { get; }
			public double PumpSpeed { get; }
			public int NeedleValve { get; }
		}
	}

	/// <summary>
	/// Explicit numeric values pin each member's number regardless of declaration order, and the
	/// Description texts supply display names. Only the eight states with entries in
	/// SimulatedStates can be held or ramped by the simulator.
	/// </summary>
	[Scriptable]
	public enum InfiniteHeState
	{
		Standby = 2,
		[System.ComponentModel.Description("Cool Down")]
		Cooldown = 3,
		[System.ComponentModel.Description("Supply Gas")]
		SupplyGas = 4,
		Condense = 5,
		[System.ComponentModel.Description("Supply Liquid")]
		SupplyLiquid = 6,
		[System.ComponentModel.Description("Gas Collection")]
		CollectGas = 7,
		[System.ComponentModel.Description("Warm Up")]
		WarmUp = 8,
		Autotune = 9,
		[System.ComponentModel.Description("Low Flow")]
		LowFlow = 10,
		[System.ComponentModel.Description("Sample Exchange")]
		SampleExchange = 11,
		Manual = 30,
		Vacuum = 31,
		[System.ComponentModel.Description("Full Vacuum")]
		FullVac = 32,
		[System.ComponentModel.Description("Coldhead Check")]
		ColdheadCheck = 33,
		[System.ComponentModel.Description("Pump Check")]
		PumpCheck = 34,
		[System.ComponentModel.Description("Storage Procedure")]
		StorageProcedure = 35,
		[System.ComponentModel.Description("Fault - Stay")]
		FaultStay = 252,
		[System.ComponentModel.Description("Fault - Warmup")]
		FaultWarmUp = 253,
		[System.ComponentModel.Description("Fault - Standby")]
		FaultStandby = 254,
		[System.ComponentModel.Description("Fault - Off")]
		FaultOff = 255
	}
}
