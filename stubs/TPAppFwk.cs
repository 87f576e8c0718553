// Stand-in for the pendant's application framework (DRAVEVIO.Robotics.WinCore.TPAppFwk.Base and
// DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime): setup attribute and phases, start panel entries,
// launch info, the form launcher button and the event log.
// Only what the panel and the example host call, written from how they call it.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using DRAVEVIO.Robotics.Taf.Base;

namespace DRAVEVIO.Robotics.WinCore.TPAppFwk.Base
{
	#region Setup
	public enum TacContainerType
	{
		StartPanelSetup
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class TacAttribute : Attribute
	{
		public readonly TacContainerType ContainerType;

		public TacAttribute(TacContainerType containerType)
		{
			ContainerType = containerType;
		}
	}

	public interface ITacSetup
	{
		bool Install(object tafSite, object initData);
		void Uninstall();
	}

	public interface ITacSetupPrePhase
	{
		bool Install(object tafSite, object initData);
	}

	public interface ITacSetupPostPhase
	{
		bool Install(object tafSite, object initData);
	}
	#endregion

	#region Start panel entries and launching
	public enum TacStartPanelItemTag
	{
		Left,
		Right,
		Lock,
		Restart,
		RunTime
	}

	public class TacStartPanelInfo
	{
		public string ItemDescription;
		public string AssemblyName;
		public string ControlType;
		public TacStartPanelItemTag ItemTag;
		public bool EnabledInSysFail;
		public Image ItemImage;
		public string ResourceAssembly;
		public string ResourceBaseName;
		public bool NoCloseBtn;
	}

	public class TacStartPanelInfos : List<TacStartPanelInfo>
	{
	}

	public class TacLaunchInfo
	{
		public string AssemblyName;
		public string ControlType;
		public string ResourceAssembly;
		public string ResourceBaseName;
		public bool NoCloseBtn;

		public TacLaunchInfo(string assemblyName, string controlType, object initData, bool show, object owner)
		{
			AssemblyName = assemblyName;
			ControlType = controlType;
		}
	}

	public class TacContainerContext
	{
	}
	#endregion

	#region TacFormLauncherBase
	/// <summary>
	/// A button that opens the form from CreateForm at GetNewFormPos on a press, and closes it on
	/// the next press or when the form calls OnCustomClosed.
	/// </summary>
	public abstract class TacFormLauncherBase : Control
	{
		private TafFormBase _launchedForm;

		public bool Pressed { get; private set; }

		protected abstract TafFormBase CreateForm();

		protected abstract Point GetNewFormPos();

		protected override void OnMouseDown(MouseEventArgs e)
		{
			if (_launchedForm == null)
			{
				_launchedForm = CreateForm();
				_launchedForm.Location = GetNewFormPos();
				_launchedForm.CustomClosed += new EventHandler(OnFormCustomClosed);
				_launchedForm.Show(FindForm());
				Pressed = true;
				Refresh();
			}
			else
			{
				CloseForm();
			}
			base.OnMouseDown(e);
		}

		private void OnFormCustomClosed(object sender, EventArgs e)
		{
			CloseForm();
		}

		private void CloseForm()
		{
			TafFormBase form = _launchedForm;
			_launchedForm = null;
			Pressed = false;
			form.Close();
			Refresh();
		}
	}
	#endregion
}

namespace DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime
{
	#region Event log
	public class FPLogMsg
	{
		public string TitleResource;
		public string Title;
		public string DescriptionInfoResource;
		public string DescriptionInfo;
		public string ExtendedInfoResource;
		public string ExtendedInfo;
	}

	/// <summary>
	/// The pendant's event log: each record is written to the console.
	/// </summary>
	public static class FPLog
	{
		public static void Add(FPLogMsg msg)
		{
			Console.WriteLine("[FPLog] {0} {1} | {2} {3} | {4} {5}", msg.TitleResource, msg.Title, msg.DescriptionInfoResource, msg.DescriptionInfo, msg.ExtendedInfoResource, msg.ExtendedInfo);
		}
	}
	#endregion
}
