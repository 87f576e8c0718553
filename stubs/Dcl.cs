// Stand-in for the robot controller (DRAVEVIO.Robotics.Dcl), a device: every Controller reads one
// shared virtual controller, which starts in NonSysFail and Manual with a current user and no
// grants. Its static members set it as the device would; a change raises the event on each
// Controller not yet disposed, on the caller's thread.

using System;
using System.Collections.Generic;

namespace DRAVEVIO.Robotics.Dcl
{
	#region Types
	public enum StateType
	{
		NonSysFail,
		SysFail
	}

	public enum OperatingModeType
	{
		Unknown,
		Manual,
		Auto
	}

	public class StateTypeArgs : EventArgs
	{
		public readonly StateType State;

		public StateTypeArgs(StateType state)
		{
			State = state;
		}
	}

	public class OperatingModeTypeArgs : EventArgs
	{
		public readonly OperatingModeType OperatingMode;

		public OperatingModeTypeArgs(OperatingModeType operatingMode)
		{
			OperatingMode = operatingMode;
		}
	}

	public delegate void StateChangeHandler(object sender, StateTypeArgs e);

	public delegate void OperatingModeChangeHandler(object sender, OperatingModeTypeArgs e);

	public class Grant
	{
		public readonly string Name;
		public readonly string Value;

		public Grant(string name, string value)
		{
			Name = name;
			Value = value;
		}
	}
	#endregion

	#region Controller
	public class Controller : IDisposable
	{
		private static readonly List<Controller> _controllers = new List<Controller>();
		private static readonly Dictionary<string, Grant[]> _grants = new Dictionary<string, Grant[]>();
		private static StateType _deviceState = StateType.NonSysFail;
		private static OperatingModeType _deviceMode = OperatingModeType.Manual;
		private static string _deviceUser = "Default User";

		public event StateChangeHandler StateChange;
		public event OperatingModeChangeHandler OperatingModeChange;

		public Controller()
		{
			lock (_controllers)
			{
				_controllers.Add(this);
			}
		}

		public StateType State
		{
			get { return _deviceState; }
		}

		public OperatingModeType OperatingMode
		{
			get { return _deviceMode; }
		}

		public void GetCurrentUser(out string user)
		{
			user = _deviceUser;
		}

		public Grant[] GetUserGrants(string user)
		{
			Grant[] grants;
			return _grants.TryGetValue(user, out grants) ? grants : new Grant[0];
		}

		public void Dispose()
		{
			lock (_controllers)
			{
				_controllers.Remove(this);
			}
		}

		#region The device's side
		private static Controller[] Live()
		{
			lock (_controllers)
			{
				return _controllers.ToArray();
			}
		}

		public static void SetState(StateType state)
		{
			if (state != _deviceState)
			{
				_deviceState = state;
				foreach (Controller c in Live())
				{
					if (c.StateChange != null)
					{
						c.StateChange(c, new StateTypeArgs(state));
					}
				}
			}
		}

		public static void SetOperatingMode(OperatingModeType mode)
		{
			if (mode != _deviceMode)
			{
				_deviceMode = mode;
				foreach (Controller c in Live())
				{
					if (c.OperatingModeChange != null)
					{
						c.OperatingModeChange(c, new OperatingModeTypeArgs(mode));
					}
				}
			}
		}

		public static void SetCurrentUser(string user)
		{
			_deviceUser = user;
		}

		public static void SetUserGrants(string user, params Grant[] grants)
		{
			_grants[user] = grants;
		}
		#endregion
	}
	#endregion
}
