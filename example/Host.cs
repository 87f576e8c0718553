// Example host: does the pendant host's part. A window stands for the pendant's screen, a site
// hands out the start panel entries and launches the views the panel asks for, and LoadStartPanel
// loads the panel the way the framework does.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;

namespace DRAVEVIO.Robotics.Example
{
	#region HostSite
	public class HostSite : ITafSite, ITafTPAppControlInfoSite
	{
		private readonly TacStartPanelInfos _entries;

		public HostSite(TacStartPanelInfos entries)
		{
			_entries = entries;
		}

		public void GetStartPanelTypes(out TacStartPanelInfos infos)
		{
			infos = _entries;
		}

		/// <summary>
		/// Shows the control type from the named assembly in a window of its own; false where
		/// there is no such type. An exception from the view's constructor passes to the caller.
		/// </summary>
		public bool LaunchTPAppControl(ref TacLaunchInfo info, out TacContainerContext context)
		{
			context = null;
			Type type = Type.GetType(info.ControlType + ", " + info.AssemblyName);
			if (type == null)
			{
				return false;
			}
			Control view = (Control)Activator.CreateInstance(type);
			Form window = new Form();
			window.Text = type.Name;
			window.ControlBox = !info.NoCloseBtn;
			view.Dock = DockStyle.Fill;
			window.Controls.Add(view);
			window.Show();
			context = new TacContainerContext();
			return true;
		}
	}
	#endregion

	#region Host
	public static class Host
	{
		/// <summary>
		/// Creates each public type of the assembly marked as a start panel setup, runs its three
		/// setup phases with the site and puts it in the screen. Closing the screen uninstalls
		/// and disposes it.
		/// </summary>
		public static List<Control> LoadStartPanel(Form screen, Assembly assembly, object site)
		{
			List<Control> panels = new List<Control>();
			foreach (Type type in assembly.GetExportedTypes())
			{
				TacAttribute attribute = (TacAttribute)Attribute.GetCustomAttribute(type, typeof(TacAttribute));
				if (attribute == null || attribute.ContainerType != TacContainerType.StartPanelSetup)
				{
					continue;
				}
				Control panel = (Control)Activator.CreateInstance(type);
				ITacSetup setup = (ITacSetup)panel;
				((ITacSetupPrePhase)panel).Install(site, null);
				setup.Install(site, null);
				((ITacSetupPostPhase)panel).Install(site, null);
				screen.Controls.Add(panel);
				screen.FormClosed += delegate
				{
					setup.Uninstall();
					panel.Dispose();
				};
				panels.Add(panel);
			}
			return panels;
		}

		public static TacStartPanelInfo Entry(string text, TacStartPanelItemTag tag, string controlType, bool enabledInSysFail, bool image)
		{
			TacStartPanelInfo info = new TacStartPanelInfo();
			info.ItemDescription = text;
			info.ItemTag = tag;
			info.AssemblyName = typeof(Form).Assembly.FullName;
			info.ControlType = controlType;
			info.EnabledInSysFail = enabledInSysFail;
			info.ItemImage = image ? new Bitmap(32, 32) : null;
			return info;
		}

		[STAThread]
		public static void Main()
		{
			TacStartPanelInfos entries = new TacStartPanelInfos();
			entries.Add(Entry("Calendar", TacStartPanelItemTag.Left, "System.Windows.Forms.MonthCalendar", true, true));
			entries.Add(Entry("Properties", TacStartPanelItemTag.Left, "System.Windows.Forms.PropertyGrid", false, true));
			entries.Add(Entry("Notes", TacStartPanelItemTag.Left, "System.Windows.Forms.RichTextBox", false, false));
			entries.Add(Entry("Control Panel", TacStartPanelItemTag.Right, "DRAVEVIO.Robotics.Tps.Views.TpsViewControlPanelBrowser", true, true));
			entries.Add(Entry("Date and Time", TacStartPanelItemTag.Right, "System.Windows.Forms.DateTimePicker", false, false));
			entries.Add(Entry("Log Off", TacStartPanelItemTag.Lock, "System.Windows.Forms.TextBox", true, true));
			entries.Add(Entry("Restart", TacStartPanelItemTag.Restart, "System.Windows.Forms.CheckBox", true, true));
			entries.Add(Entry("Runtime", TacStartPanelItemTag.RunTime, "System.Windows.Forms.Label", true, false));
			entries[4].NoCloseBtn = true;

			Form screen = new Form();
			screen.Text = "Pendant";
			screen.ClientSize = new Size(640, 480);
			LoadStartPanel(screen, typeof(DRAVEVIO.Robotics.Tps.Controls.TpsDRAVEVIOPanel).Assembly, new HostSite(entries));
			Application.Run(screen);
		}
	}
	#endregion
}
