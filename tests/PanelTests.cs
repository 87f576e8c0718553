/*
 * Tests the start panel button through the example host. Before each test the constructor resets
 * the shared virtual controller to NonSysFail, Manual and user Operator with no grants, sends
 * console output into a buffer, subscribes to the browser's reflector category and loads a fresh
 * panel into a shown screen. The helpers press the button by reflection, find the menu window and
 * its lists by name, and activate entries. Dispose undoes all of this. Tests do not run in
 * parallel because the controller, the reflector subscriptions, Console.Out and the TestView
 * statics are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Example;
using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.Tps.Controls;
using DRAVEVIO.Robotics.Tps.Views;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;

using TpsListView = DRAVEVIO.Robotics.Tps.Windows.Forms.ListView;
using TpsListViewItem = DRAVEVIO.Robotics.Tps.Windows.Forms.ListViewItem;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DRAVEVIO.Robotics.Tps.Views
{
	// Views the site launches: each records its type and the thread that created it.
	public class TestView : Control
	{
		/// <summary>
		/// This list is static, so the test constructor clears it. Each entry is the runtime type,
		/// so a TpsViewControlPanelBrowser is recorded as that subclass and not as TestView.
		/// </summary>
		public static readonly List<Type> Launched = new List<Type>();
		/// <summary>
		/// Holds the managed thread id of the last view created. The browser test compares it with
		/// the test thread.
		/// </summary>
		public static int Thread;

		public TestView()
		{
			Launched.Add(GetType());
			Thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
		}
	}

	/// <summary>
	/// Its full name matches the Control Panel entry in Host.Main. Because it derives from
	/// TestView, each launch of it is recorded.
	/// </summary>
	public class TpsViewControlPanelBrowser : TestView
	{
	}

	/// <summary>
	/// HostSite.LaunchTPAppControl lets this constructor's exception pass to its caller, so the
	/// tests look for the panel's log of it.
	/// </summary>
	public class ThrowingView : Control
	{
		public ThrowingView()
		{
			throw new InvalidOperationException("view failed");
		}
	}
}

namespace DRAVEVIO.Robotics.Tests
{
	/// <summary>
	/// xUnit creates one instance per test, so the constructor and Dispose bracket every test.
	/// </summary>
	public class PanelTests : IDisposable
	{
		const string User = "Operator";
		/// <summary>
		/// A grant with this name and the value "false" refuses the menu, but only in Manual and
		/// outside SysFail, as the refusal test shows.
		/// </summary>
		const string Access = "FP_UAS_DRAVEVIO_MENU_ACCESS";
		/// <summary>
		/// Host.Entry sets the Windows Forms assembly, which lacks the test views. Load therefore
		/// overwrites every entry's AssemblyName with this value.
		/// </summary>
		static readonly string ViewAssembly = typeof(TestView).Assembly.FullName;

		/// <summary>
		/// FPLog and ExceptionHelp write to the console. Their output goes to _console, and this
		/// writer is restored in Dispose.
		/// </summary>
		readonly TextWriter _out = Console.Out;
		readonly StringWriter _console = new StringWriter();
		readonly string[] _browserCategory = { "TpsViewControlPanelBrowser" };
		/// <summary>
		/// Stays null until the panel forwards a request. The do-nothing tests depend on that.
		/// </summary>
		TafReflectionMessage _sent;
		Form _screen;
		TpsDRAVEVIOPanel _panel;

		public PanelTests()
		{
			// The set methods raise events only on a change. A previous test may have left
			// SysFail, Auto or grants behind, so all four are reset.
			Controller.SetState(StateType.NonSysFail);
			Controller.SetOperatingMode(OperatingModeType.Manual);
			Controller.SetCurrentUser(User);
			// With no grants given, this stores an empty array.
			Controller.SetUserGrants(User);
			TestView.Launched.Clear();
			Console.SetOut(_console);
			TafReflector.SubscribeCategory(this, OnBrowserMessage, _browserCategory);
			Load(true);
		}

		public void Dispose()
		{
			TafReflector.UnsubscribeCategory(this, OnBrowserMessage, _browserCategory);
			// The forms are copied first because closing one changes OpenForms. Closing _screen
			// runs the FormClosed handler from LoadStartPanel, which uninstalls and disposes the
			// panel.
			foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
			{
				form.Close();
			}
			Console.SetOut(_out);
		}

		#region Helpers
		void OnBrowserMessage(object sender, TafReflectionMessage message)
		{
			_sent = message;
		}

		void Load(bool withBrowser)
		{
			// Type.GetType cannot find Missing, so the site returns false for it. Broken names
			// ThrowingView. Run is the only RunTime entry.
			TacStartPanelInfos entries = new TacStartPanelInfos();
			entries.Add(Host.Entry("Alpha", TacStartPanelItemTag.Left, typeof(TestView).FullName, true, true));
			entries.Add(Host.Entry("Beta", TacStartPanelItemTag.Left, typeof(TestView).FullName, false, false));
			entries.Add(Host.Entry("Broken", TacStartPanelItemTag.Right, typeof(ThrowingView).FullName, true, false));
			entries.Add(Host.Entry("Missing", TacStartPanelItemTag.Right, "DRAVEVIO.Robotics.Tps.Views.MissingView", true, false));
			entries.Add(Host.Entry("Log Off", TacStartPanelItemTag.Lock, typeof(TestView).FullName, true, true));
			entries.Add(Host.Entry("Restart", TacStartPanelItemTag.Restart, typeof(TestView).FullName, false, false));
			entries.Add(Host.Entry("Run", TacStartPanelItemTag.RunTime, typeof(TestView).FullName, true, false));
			if (withBrowser)
			{
				entries.Add(Host.Entry("Browser", TacStartPanelItemTag.Right, typeof(TpsViewControlPanelBrowser).FullName, true, false));
			}
			entries.ForEach(e => e.AssemblyName = ViewAssembly);
			_screen = new Form();
			_screen.Show();
			// Single also asserts that the panel assembly exports exactly one start panel setup
			// type.
			_panel = (TpsDRAVEVIOPanel)Host.LoadStartPanel(_screen, typeof(TpsDRAVEVIOPanel).Assembly, new HostSite(entries)).Single();
		}

		void Press()
		{
			// OnMouseDown is protected, so it is invoked by reflection. Virtual dispatch still
			// reaches the TacFormLauncherBase override. The point (10,10) lies inside the 90×45
			// button.
			typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_panel, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
		}

		static Form Menu()
		{
			// Returns null once the menu window is closed.
			return Application.OpenForms["DRAVEVIOMenuWnd"];
		}

		static TpsListView List(string name)
		{
			return (TpsListView)Menu().Controls["DRAVEVIOMenu" + name];
		}

		static string[] Texts(string list)
		{
			return List(list).Items.Cast<TpsListViewItem>().Select(i => i.Text).ToArray();
		}

		static TpsListViewItem Item(string list, string name)
		{
			return List(list).Items.Cast<TpsListViewItem>().Single(i => i.ItemName == name);
		}

		static void Activate(string list, string name)
		{
			Item(list, name).Selected = true;
			// Invoking the base OnItemActivate dispatches to the Tps ListView override, which
			// skips disabled items.
			typeof(ListView).GetMethod("OnItemActivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(List(list), new object[] { EventArgs.Empty });
		}

		int Pixel()
		{
			// Draws the button and samples its centre. The tests expect grey 200,200,200 when
			// unpressed and TpsControl.DRAVEVIO_BG_Head_B when pressed.
			using (Bitmap bitmap = new Bitmap(90, 45))
			{
				_panel.DrawToBitmap(bitmap, new Rectangle(0, 0, 90, 45));
				return bitmap.GetPixel(45, 22).ToArgb();
			}
		}

		static void Send(object sender)
		{
			// SendTafReflectorMessage calls each handler on the sending thread.
			TafReflectionMessage message = new TafReflectionMessage("CONTROL_PANEL", "LaunchTpsViewControlPanelBrowser", sender);
			message.Data = "Group 1";
			TafReflector.SendTafReflectorMessage(message);
		}

		bool Opens(OperatingModeType mode, StateType state, params Grant[] grants)
		{
			// If the menu opened, the second press closes it, so each call starts with the menu
			// closed.
			Controller.SetOperatingMode(mode);
			Controller.SetState(state);
			Controller.SetUserGrants(User, grants);
			Press();
			bool opened = Menu() != null;
			if (opened)
			{
				Press();
			}
			return opened;
		}
		#endregion

		[Fact]
		public void InstallShowsButtonWithItsImagesAndOneEntryPerStartPanelEntry()
		{
			Assert.Equal("ABBbutton", _panel.Name);
			Assert.Equal(new Size(90, 45), _panel.Size);
			Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), Pixel());
			Press();
			Assert.Equal(Color.FromArgb(60, 90, 160).ToArgb(), Pixel());
			// Eight entries minus Run, the RunTime entry, which appears in none of these four
			// lists, gives 7.
			Assert.Equal(7, new[] { "Left", "Right", "Lock", "Restart" }.Sum(l => List(l).Items.Count));
		}

		[Fact]
		public void PressOpensMenuBelowButtonAndPressAgainClosesIt()
		{
			Press();
			Form menu = Menu();
			Assert.Equal(new Size(600, 390), menu.ClientSize);
			// The menu opens at the screen position of the button's bottom-left corner.
			Assert.Equal(_panel.PointToScreen(new Point(0, 45)), menu.Location);
			// Entries appear in descending text order. Left: Beta, then Alpha. Right: Missing,
			// Browser, Broken.
			Assert.Equal(new[] { "Beta", "Alpha" }, Texts("Left"));
			Assert.Equal(new[] { "Missing", "Browser", "Broken" }, Texts("Right"));
			// The Lock entry's text gets the current user appended.
			Assert.Equal(new[] { "Log Off " + User }, Texts("Lock"));
			Assert.Equal(new[] { "Restart" }, Texts("Restart"));
			// Alpha was given an image and gets index 0. Beta has none and gets -1.
			Assert.Equal(0, Item("Left", "Alpha").ImageIndex);
			Assert.Equal(-1, Item("Left", "Beta").ImageIndex);
			Press();
			Assert.True(menu.IsDisposed);
			Assert.False(_panel.Pressed);
		}

		[Fact]
		public void ActivatingEntryClosesMenuAndLaunchesItsView()
		{
			Press();
			Activate("Left", "Alpha");
			Assert.Null(Menu());
			Assert.False(_panel.Pressed);
			Assert.Equal(new[] { typeof(TestView) }, TestView.Launched);

			Press();
			Activate("Right", "Missing");
			// A type the site cannot find produces a log line that names the assembly.
			Assert.Contains("LaunchTPAppControl failed of " + ViewAssembly, _console.ToString());

			Press();
			Activate("Right", "Broken");
			string log = _console.ToString();
			// The view's exception gives exactly one record with this key. The record names the
			// type, the assembly and the exception message.
			Assert.Single(Regex.Matches(log, "STBEVT_TXT_STARTVIEWPRBLM").Cast<Match>());
			Assert.Contains(typeof(ThrowingView).FullName + " (" + ViewAssembly + ")", log);
			Assert.Contains("view failed", log);
		}

		[Fact]
		public void MenuIsRefusedOnlyForFalseGrantInManualOutsideSysFail()
		{
			// Of these calls, only the first refuses the menu. Each of the others changes one
			// condition and opens it.
			Assert.False(Opens(OperatingModeType.Manual, StateType.NonSysFail, new Grant(Access, "false")));
			Form box = Application.OpenForms.Cast<Form>().Single(f => f.Text == "Access Denied");
			Assert.Equal("User " + User + ",\nyou are not allowed to open the main menu.", box.Controls[0].Text);

			// A "true" grant alongside a "false" one still opens the menu.
			Assert.True(Opens(OperatingModeType.Manual, StateType.NonSysFail, new Grant(Access, "true"), new Grant(Access, "false")));
			Assert.True(Opens(OperatingModeType.Manual, StateType.NonSysFail, new Grant("OTHER", "false")));
			Assert.True(Opens(OperatingModeType.Auto, StateType.NonSysFail, new Grant(Access, "false")));
			Assert.True(Opens(OperatingModeType.Manual, StateType.SysFail, new Grant(Access, "false")));

			// A press that closes an open menu is never refused.
			Controller.SetState(StateType.NonSysFail);
			Controller.SetUserGrants(User);
			Press();
			// The refusing grant arrives while the menu is open, and the next press still closes
			// it.
			Controller.SetUserGrants(User, new Grant(Access, "false"));
			Press();
			Assert.Null(Menu());
		}

		[Fact]
		public void SysFailDisablesEntriesNotEnabledInSysFail()
		{
			Press();
			// The state change arrives while the menu is open and updates the entries' enabled
			// flags at once.
			Controller.SetState(StateType.SysFail);
			Assert.False(Item("Left", "Beta").Enabled);
			Assert.True(Item("Left", "Alpha").Enabled);

			// Leaving SysFail reloads nothing.
			Controller.SetState(StateType.NonSysFail);
			Assert.False(Item("Left", "Beta").Enabled);

			// The disabled entry launches nothing and the menu stays open. Activating Alpha then
			// launches one view.
			Activate("Left", "Beta");
			Assert.Empty(TestView.Launched);
			Assert.NotNull(Menu());
			Activate("Left", "Alpha");
			Assert.Single(TestView.Launched);
		}

		[Fact]
		public void ControlPanelRequestLaunchesBrowserOnWindowThreadAndForwardsData()
		{
			Press();
			Form menu = Menu();
			// A request whose sender is the menu itself launches nothing.
			Send(menu);
			Assert.Empty(TestView.Launched);

			Task send = Task.Run(() => Send(this));
			// Send runs on a pool thread while this loop pumps the test thread's messages, so work
			// handed to the window thread can run. Without the pump, a wait on that thread could
			// hang the test.
			while (!send.IsCompleted)
			{
				Application.DoEvents();
			}
			Assert.Null(send.Exception);
			Assert.Null(Menu());
			Assert.Equal(new[] { typeof(TpsViewControlPanelBrowser) }, TestView.Launched);
			Assert.Equal(Thread.CurrentThread.ManagedThreadId, TestView.Thread);
			Assert.Equal("SetValue_SetupGroup", _sent.Message);
			// The forwarded message names the menu as its sender and carries the request's Data.
			Assert.Same(menu, _sent.Sender);
			Assert.Equal("Group 1", _sent.Data);
		}

		[Fact]
		public void ControlPanelRequestWithoutBrowserEntryDoesNothing()
		{
			_screen.Close();
			// Closing the screen uninstalled the old panel. The new panel has no Browser entry.
			Load(false);
			Press();
			Send(this);
			Assert.NotNull(Menu());
			Assert.Null(_sent);
		}

		[Fact]
		public void UninstallUnhooksControllerAndClosedMenuIgnoresRequests()
		{
			Press();
			Press();
			// The menu was opened and closed again, so this request is not forwarded.
			Send(this);
			Assert.Null(_sent);

			Controller.SetUserGrants(User, new Grant(Access, "false"));
			((ITacSetup)_panel).Uninstall();
			// After Uninstall, the panel no longer sees controller events. It still treats the
			// mode as Manual, so the "false" grant refuses the press.
			Controller.SetOperatingMode(OperatingModeType.Auto);
			Press();
			Assert.Null(Menu());

			Controller.SetUserGrants(User);
			Press();
			Controller.SetState(StateType.SysFail);
			// The SysFail change is not seen either, so Beta stays enabled.
			Assert.True(Item("Left", "Beta").Enabled);
		}
	}
}
