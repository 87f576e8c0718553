/*
 * Shows a start-panel button that opens a drop-down menu form of launchable views and starts the
 * chosen view through the site. Setup runs in three phases: the pre-phase creates the item list
 * and button images, the main phase connects a controller and reads state, operating mode and
 * user, and the post-phase fills the list from the site's start-panel types. The button and the
 * form share that one item list. A SysFail state event rebuilds an open menu with entries
 * disabled. In Manual mode a press is refused when the user's menu-access grant is "false".
 */
#region Using directives

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

using DRAVEVIO.Robotics.Dcl;
using DRAVEVIO.Robotics.Taf.Base;
using DRAVEVIO.Robotics.Tps.Windows.Forms;
using DRAVEVIO.Robotics.Tps.Resources;
using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;
using DRAVEVIO.Robotics.WinCore.TPAppFwkRuntime;

using Controller = DRAVEVIO.Robotics.Dcl.Controller;

#endregion

namespace DRAVEVIO.Robotics.Tps.Controls
{
	#region Internal DRAVEVIOMenuItem class
	/// <summary>
	/// One start-panel entry copied from a TacStartPanelInfo; the menu form stores it as a list
	/// item's Tag and reads it back on activation to build the launch info.
	/// </summary>
	internal class DRAVEVIOMenuItem
	{
		public string Text = null;
		public string AssemblyName = null;
		/// <summary>
		/// Chooses which of the four list views shows the entry.
		/// </summary>
		public TacStartPanelItemTag ItemTag;
		/// <summary>
		/// When false, the entry is shown disabled while the state is SysFail.
		/// </summary>
		public bool EnabledInSysFail;
		/// <summary>
		/// Also the lookup key used by GetDRAVEVIOMenuItem.
		/// </summary>
		public string ControlType = null;
		public System.Drawing.Image Image = null;
		public string ResourceAssembly = null;
		public string ResourceBaseName = null;
		public bool NoCloseBtn = false;
	}
	#endregion

	#region Internal DRAVEVIOMenu (TpsDRAVEVIOMenu) class
	/// <summary>
	/// Drop-down form with four list views: two tall upper lists (left, right) and two single-row
	/// lists (lock, restart). It also answers CONTROL_PANEL reflector messages by launching the
	/// control panel browser.
	/// </summary>
	internal class TpsDRAVEVIOMenu : TafFormBase
	{
		/// <summary>
		/// Recoloured to BackColor on every paint before filling the off-screen bitmap.
		/// </summary>
		SolidBrush _solidBrush;
		ImageAttributes _imageAttribute;

		DRAVEVIO.Robotics.Tps.Windows.Forms.ListView _lvLeftPanel;
		DRAVEVIO.Robotics.Tps.Windows.Forms.ListView _lvRightPanel;
		DRAVEVIO.Robotics.Tps.Windows.Forms.ListView _lvLockPanel;
		DRAVEVIO.Robotics.Tps.Windows.Forms.ListView _lvRestartPanel;
		ImageList _ilLeftPanel;
		ImageList _ilRightPanel;
		ImageList _ilLockPanel;
		ImageList _ilRestartPanel;

		ITafSite _itafSite;

		/// <summary>
		/// Reference to the panel's own ArrayList, not a copy, so both classes see the same
		/// entries.
		/// </summary>
		ArrayList _dravevioMenuItems;
        TpsResourceManager _tpsRM;

        /// <summary> 
        /// The current user. 
        /// </summary>
        private string _user;

		/// <summary>
		/// Order matters: InitializeComponent must create the list views and image lists before
		/// DRAVEVIOInitialize names them and AddItemsToDRAVEVIOMenu clears and fills them, and
		/// _initDrawing reads the BackColor that InitializeComponent sets.
		/// </summary>
		public TpsDRAVEVIOMenu(ArrayList dravevioMenuItems, string user, StateType state, ITafSite itafSite)
		{
			try
			{
				// Removed again in Dispose.
				TafReflector.SubscribeCategory(this, new TafReflectorEventHandler(OnReflectorMessage), new string[] { "CONTROL_PANEL" });
				_user = user;
				_dravevioMenuItems = dravevioMenuItems;
				_tpsRM = new TpsResourceManager();
				InitializeComponent();
				DRAVEVIOInitialize();
				_initDrawing();
				_itafSite = itafSite;


				// Add all allowed entries to the panel.
				AddItemsToDRAVEVIOMenu(_user, state);

				Name = "DRAVEVIOMenuWnd";
			}
			catch(GeneralException ex)
			{
				// GeneralException goes through ReThrowException; any other exception goes through
				// GenerateException, the same split used in the other handlers here.
				ExceptionHelp.ReThrowException(this, "TpsDRAVEVIOMenu", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "TpsDRAVEVIOMenu", ex);
			}
		}

		/// <summary>
		/// Layout in the 600x390 client area: left at x=25 and right at x=294, so 25+270 overlaps
		/// the right list by one pixel; both are 320 high from y=15, ending at 335, so the bottom
		/// row at y=334 also overlaps by one. All four views share ListView_ItemActivated.
		/// </summary>
		private void InitializeComponent()
		{

			_ilLeftPanel = new ImageList();
			_ilRightPanel = new ImageList();
			_ilLockPanel = new ImageList();
			_ilRestartPanel = new ImageList();

			_ilLeftPanel.ImageSize = new Size(32,32);
			_ilRightPanel.ImageSize = new Size(32,32);
			_ilLockPanel.ImageSize = new Size(32,32);
			_ilRestartPanel.ImageSize = new Size(32,32);

			_lvLeftPanel = new DRAVEVIO.Robotics.Tps.Windows.Forms.ListView();
			_lvRightPanel = new DRAVEVIO.Robotics.Tps.Windows.Forms.ListView();
			_lvLockPanel = new DRAVEVIO.Robotics.Tps.Windows.Forms.ListView();
			_lvRestartPanel = new DRAVEVIO.Robotics.Tps.Windows.Forms.ListView();

			_lvLeftPanel.Location = new System.Drawing.Point(25, 15);
			_lvLeftPanel.Size = new System.Drawing.Size(270, 320);
			_lvLeftPanel.SmallImageList = _ilLeftPanel;
			_lvLeftPanel.ItemActivate += new System.EventHandler(ListView_ItemActivated);
			_lvLeftPanel.View = View.List;
			_lvLeftPanel.SelectionEnabledOverScrollbuttons = true;
			_lvLeftPanel.ItemHeigth = 40;
		    _lvLeftPanel.BorderSize = 0;

			_lvRightPanel.Location = new Point(294, 15);
			_lvRightPanel.Size = new System.Drawing.Size(270, 320);
			_lvRightPanel.SmallImageList = _ilRightPanel;
			_lvRightPanel.ItemActivate += new System.EventHandler(ListView_ItemActivated);
			_lvRightPanel.View = View.List;
			_lvRightPanel.SelectionEnabledOverScrollbuttons = true;
			_lvRightPanel.ItemHeigth = 40;
			_lvRightPanel.BorderSize = 0;
			
			_lvLockPanel.Location = new Point(25,334);
			_lvLockPanel.Size = new Size(270, 40);
			_lvLockPanel.SmallImageList = _ilLockPanel;
			_lvLockPanel.ItemActivate += new System.EventHandler(ListView_ItemActivated);
			_lvLockPanel.View = View.List;
			_lvLockPanel.SelectionEnabledOverScrollbuttons = true;
			_lvLockPanel.ItemHeigth = 39;
			_lvLockPanel.BorderSize = 0;

			_lvRestartPanel.SmallImageList = _ilRestartPanel;
			_lvRestartPanel.Location = new Point(294, 334);
			_lvRestartPanel.Size = new Size(270, 40);
			_lvRestartPanel.ItemActivate += new System.EventHandler(ListView_ItemActivated);
			_lvRestartPanel.View = View.List;
			_lvRestartPanel.SelectionEnabledOverScrollbuttons = true;
			_lvRestartPanel.ItemHeigth = 38;
			_lvRestartPanel.BorderSize = 0;

			BackColor = Color.White;
			ClientSize = new System.Drawing.Size(600, 390);
			Controls.Add(_lvLeftPanel);
			Controls.Add(_lvRightPanel);
			Controls.Add(_lvRestartPanel);
			Controls.Add(_lvLockPanel);
		}

		private void DRAVEVIOInitialize()
		{
			_lvLeftPanel.Name = "DRAVEVIOMenuLeft";
			_lvRightPanel.Name = "DRAVEVIOMenuRight";
			_lvRestartPanel.Name = "DRAVEVIOMenuRestart";
			_lvLockPanel.Name = "DRAVEVIOMenuLock";
		}
		
		/// <summary>
		/// Rebuilds every list with StateType.SysFail so entries whose EnabledInSysFail is false
		/// turn disabled; the panel calls it on the UI thread from InvokeSysFail.
		/// </summary>
		public void SetSysFailState()
		{
			try
			{
				// Reload the entries to the panel with the new state.
				AddItemsToDRAVEVIOMenu(_user, StateType.SysFail);
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "SetSysFailState", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "SetSysFailState", ex);
			}
		}

		private void _initDrawing()
		{
			try
			{
				// BackColor is already white here because InitializeComponent ran first.
				_solidBrush = new SolidBrush(BackColor);
				_imageAttribute = new ImageAttributes();
				// Marks exact white as the transparent colour for any DrawImage call that uses
				// these attributes.
				_imageAttribute.SetColorKey(Color.White, Color.White);
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "_initDrawing", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "_initDrawing", ex);
			}
		}

		/// <summary>
		/// Draws a 2-pixel border. Example: client 600x390 gives X=6, Y=0, width 591, height 387,
		/// so the right edge sits at 597.
		/// </summary>
		private void DrawFrame(Graphics gxOffScreen, PaintEventArgs e)
		{
			try
			{
				Pen myPen = new Pen(TpsControl.DRAVEVIO_BG_Head_B);
				myPen.Width = 2;
				Rectangle rect = this.ClientRectangle;
				rect.X = 6;
				rect.Width = rect.Width - 9;
				rect.Height = rect.Height - 3;
				gxOffScreen.DrawRectangle(myPen, rect );
				myPen.Dispose();
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "DrawFrame", ex);
			}
		}

		/// <summary>
		/// Linear search by ControlType; the first match wins when types repeat, and null is
		/// returned when none matches.
		/// </summary>
		private DRAVEVIOMenuItem GetDRAVEVIOMenuItem(string type)
		{
			foreach(DRAVEVIOMenuItem item in _dravevioMenuItems)
			{
				if(item.ControlType == type)
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Ignores messages this form sent itself.
		/// </summary>
		private void OnReflectorMessage(object sender, TafReflectionMessage message)
		{
			try
			{
				if (message.Sender == this)
				{
					return;
				}
				// Re-enters itself synchronously on the UI thread and returns, so the body below
				// runs only once and only on the UI thread.
				if (this.InvokeRequired)
				{
					TafReflectorEventHandler dlg = new TafReflectorEventHandler(OnReflectorMessage);
					this.Invoke(dlg, new object[] {sender, message});
					return;
				}
				if (message.Category == "CONTROL_PANEL")
				{
					// The browser is launched first, then the incoming Data is forwarded in a
					// SetValue_SetupGroup message addressed to the browser's category; when no
					// entry has that control type the request is dropped.
					if (message.Message == "LaunchTpsViewControlPanelBrowser")
					{
						DRAVEVIOMenuItem viewControlPanelBrowser = GetDRAVEVIOMenuItem("DRAVEVIO.Robotics.Tps.Views.TpsViewControlPanelBrowser");
						if (viewControlPanelBrowser != null)
						{
							LaunchItem(viewControlPanelBrowser);
							TafReflectionMessage msg = new TafReflectionMessage("TpsViewControlPanelBrowser", "SetValue_SetupGroup", this);
							msg.Data = message.Data;
							TafReflector.SendTafReflectorMessage(msg);
						}
					}
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "OnReflectorMessage", ex);
			}
		}

		/// <summary>
		/// Sends the menu back and raises the custom-closed notification before launching, so the
		/// menu closes even if the launch fails. A false return is only written to the console; an
		/// exception is logged to FPLog with resource keys and traced, not rethrown.
		/// </summary>
		private void LaunchItem(DRAVEVIOMenuItem dravevioItem)
		{
			try
			{
				TafConsole.WriteLine("[TpsDRAVEVIOPanel] (DRAVEVIOMenuItem)_dravevioMenuItems[index].assemblyName Launch requested - Ticks ({0})", TafTimer.GetTickCount);
				// SendToBack is skipped when called off the UI thread.
				if(!InvokeRequired)
				{
					SendToBack();
				}
				base.OnCustomClosed(EventArgs.Empty);
				
				TacLaunchInfo info = new TacLaunchInfo(dravevioItem.AssemblyName,dravevioItem.ControlType,null, true, null);
				info.ResourceAssembly = dravevioItem.ResourceAssembly;
				info.ResourceBaseName = dravevioItem.ResourceBaseName;
				info.NoCloseBtn = dravevioItem.NoCloseBtn;
				try
				{
					TacContainerContext context;
					if(!_itafSite.LaunchTPAppControl(ref info, out context))
					{
						TafConsole.WriteLine("LaunchTPAppControl failed of {0}",info.AssemblyName.ToString());
					}
				}
				catch(Exception ex)
				{	
					// The log entry names the failing view as "ControlType (AssemblyName)" and
					// carries the full exception text as extended info.
					FPLogMsg logMessage = new FPLogMsg();
					logMessage.TitleResource = "STBEVT_TXT_STARTVIEWPRBLM";
					logMessage.Title = null;
					logMessage.DescriptionInfoResource = "STBEVT_TXT_ERRORCREATEOBJECT";
					logMessage.DescriptionInfo = info.ControlType + " (" + info.AssemblyName + ")";
					logMessage.ExtendedInfoResource = "STBEVT_TXT_ADDTNFO";
					logMessage.ExtendedInfo = ex.ToString();
					FPLog.Add(logMessage);
					ExceptionHelp.TraceHandledSystemExceptions(this, "LaunchItem", ex);
				}
				TafConsole.WriteLine("[TpsDRAVEVIOPanel] (DRAVEVIOMenuItem)_dravevioMenuItems[index].assemblyName Launched - Ticks ({0})", TafTimer.GetTickCount);
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "LaunchItem", ex);
			}
		}

		/// <summary>
		/// The sender is whichever of the four views fired; with no selection nothing happens.
		/// </summary>
		private void ListView_ItemActivated(object sender, System.EventArgs e)
		{
			try
			{
				DRAVEVIO.Robotics.Tps.Windows.Forms.ListView listview = (DRAVEVIO.Robotics.Tps.Windows.Forms.ListView) sender;
				if(null == listview.SelectedItem)
				{
					return;
				}
				// The Tag was set to the DRAVEVIOMenuItem in AddItemsToDRAVEVIOMenu.
				DRAVEVIOMenuItem selected = (DRAVEVIOMenuItem)listview.SelectedItem.Tag;
                
				// Launch the selected menu item.
				LaunchItem(selected);
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "ListView_ItemActivated", ex);
			}
		}

		/// <summary>
		/// Rebuilds from scratch: every list and image list is cleared first, so calling it again
		/// from the constructor and SetSysFailState does not duplicate entries or images.
		/// </summary>
		private void AddItemsToDRAVEVIOMenu(string user, StateType state)
		{
			try
			{
				// Clear the view.
				_lvLeftPanel.Items.Clear();
				_lvRightPanel.Items.Clear();
				_lvLockPanel.Items.Clear();
				_lvRestartPanel.Items.Clear();
				_ilLeftPanel.Images.Clear();
				_ilRightPanel.Images.Clear();
				_ilLockPanel.Images.Clear();
				_ilRestartPanel.Images.Clear();

				DRAVEVIO.Robotics.Tps.Windows.Forms.ListViewItem objListItem;
				ImageList il;
				DRAVEVIO.Robotics.Tps.Windows.Forms.ListView lv;

				foreach (DRAVEVIOMenuItem item in _dravevioMenuItems)
				{
					objListItem = new DRAVEVIO.Robotics.Tps.Windows.Forms.ListViewItem();
					objListItem.Text = item.Text;
					// ItemName keeps the unmodified text even when Text gets the user appended
					// below.
					objListItem.ItemName = item.Text;
					// Example: if the logout resource text is "X" and the user is "U", the item
					// shows "X U".
					if(objListItem.Text.Equals(_tpsRM.GetString("VIEWUAS_TXT_LOGOUT")))
					{
						objListItem.Text = _tpsRM.GetString("VIEWUAS_TXT_LOGOUT") + " " + user;
					}
					objListItem.Tag = item;

					// Determine in which list view and in which image list
					il = null;
					lv = null;
					// Routes the entry to the view and image list matching its tag.
					switch(item.ItemTag)
					{
						case TacStartPanelItemTag.Left:
							lv = _lvLeftPanel;
							il = _ilLeftPanel;
							break;

						case TacStartPanelItemTag.Right:
							lv = _lvRightPanel;
							il = _ilRightPanel;
							break;

						case TacStartPanelItemTag.Lock:
							lv = _lvLockPanel;
							il =_ilLockPanel;
							break;

						case TacStartPanelItemTag.Restart:
							lv = _lvRestartPanel;
							il = _ilRestartPanel;
							break;

						default:
							break;
					}
					// Add an image if there is one
					if (item.Image != null)
					{
						il.Images.Add(item.Image);
						// Indices are per image list: the third image added to the left list gets
						// index 2, whatever the other lists hold.
						objListItem.ImageIndex = il.Images.Count - 1;
					}

					// Outside SysFail every entry stays enabled.
					if((state == StateType.SysFail) && !item.EnabledInSysFail)
					{
						objListItem.Enabled = false;
					}
					
					// Finally add the list item in the list view.
					lv.Items.Add(objListItem);
				}

				// Set the sort order of the lists.
				_lvLeftPanel.Sorting = DRAVEVIO.Robotics.Tps.Windows.Forms.SortOrder.Descending;
				_lvRightPanel.Sorting = DRAVEVIO.Robotics.Tps.Windows.Forms.SortOrder.Descending;
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "AddItemsToDRAVEVIOMenu", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "AddItemsToDRAVEVIOMenu", ex);
			}
		}
		
		//region destructor
		protected override void Dispose( bool disposing )
		{
			try
			{
				// Releases the reflector subscription, the drawing objects and the four list views
				// only on an explicit dispose.
				if( disposing )
				{
					TafReflector.UnsubscribeCategory(null, new TafReflectorEventHandler(OnReflectorMessage), new string[] { "CONTROL_PANEL" });
					_solidBrush.Dispose();
					_imageAttribute.Dispose();
					_lvLeftPanel.Dispose();
					_lvRightPanel.Dispose();
					_lvLockPanel.Dispose();
					_lvRestartPanel.Dispose();
				}
				base.Dispose( disposing );
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Dispose", ex);
			}
		}
	   
		//region Overrides
		protected override void OnPaintBackground( PaintEventArgs paintg )
		{
		//Do nothing there!
		}

		// Try to eliminate the flicker for asynchronous form painting
		protected override void OnPaint(PaintEventArgs e) 
		{
			// Since OnPaintBackground does nothing, the background is filled here off-screen and
			// the whole frame reaches the screen in a single DrawImage.
			Bitmap pBitMap = null;
			Graphics gxOffScreen = null;

			try
			{
				// Create a second bit map to hold the one that's currently painted on the screen.
				if (ClientSize.Width == 0 || ClientSize.Height == 0)
				{
					// A Bitmap cannot have a zero dimension, so a 10x10 placeholder is used while
					// the client area is empty.
					pBitMap = new Bitmap(10,10);
				}
				else
				{
					pBitMap = new Bitmap(ClientSize.Width,ClientSize.Height);
				}
				
				// Create the off screen graphics container.
				gxOffScreen = Graphics.FromImage(pBitMap);

				// Re-read each paint so a later BackColor change still shows.
				_solidBrush.Color = BackColor;
				gxOffScreen.FillRectangle(_solidBrush, ClientRectangle);
				DrawFrame(gxOffScreen, e);

				e.Graphics.DrawImage(pBitMap, 0, 0);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "OnPaint", ex);
			}
			finally
			{
				// Both GDI objects are released on every paint, including when drawing failed.
				if(pBitMap != null)
				{
					pBitMap.Dispose();
					pBitMap = null;
				}
				if(gxOffScreen != null)
				{
					gxOffScreen.Dispose();
					gxOffScreen = null;
				}
			}
		}
	}
	#endregion

	#region Public DRAVEVIOMenu (TpsDRAVEVIOPanel) class - Instantiated from Command Panel
	/// <summary>
	/// The start-panel button. Its overrides supply the menu form and its screen position, and the
	/// three setup interfaces fill its state in order.
	/// </summary>
	[TacAttribute(TacContainerType.StartPanelSetup)]
	public class TpsDRAVEVIOPanel : TacFormLauncherBase, ITacSetup, ITacSetupPrePhase, ITacSetupPostPhase
	{
		private ITafSite _itafSite;
		private System.Drawing.Image _img;
		private System.Drawing.Image _imgPressed;
		/// <summary>
		/// Copied from Pressed on each paint and read by OnMouseDown.
		/// </summary>
		private bool _pressed;
		/// <summary>
		/// Shared with every TpsDRAVEVIOMenu this panel creates.
		/// </summary>
		public ArrayList _dravevioMenuItems;
        TpsResourceManager _tpsRM;

		/// <summary> 
		/// The current DCL controller object. 
		/// </summary>
		private DRAVEVIO.Robotics.Dcl.Controller _dclController;

        /// <summary> 
        /// The form to show. 
        /// </summary>
        private TafFormBase _form;

        /// <summary>
        /// The current state (nonSysFail on start)
        /// </summary>
        private StateType _state = StateType.NonSysFail;

        /// <summary>
        /// The operating mode on startup.
        /// </summary>
        private OperatingModeType _opMode = OperatingModeType.Unknown;

        /// <summary> 
        /// The current user.
        /// </summary>
        private string _currentUser;

		#region Constructor
		/// <summary>
		/// All setup happens in the Install phases.
		/// </summary>
		public TpsDRAVEVIOPanel()
		{
		}
		#endregion

		#region Private methods
		#region Dispose()
		/// <summary>
		/// The IsDisposed guard makes a second call a no-op; event handlers are removed in
		/// Uninstall, not here.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			try
			{
                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        if (_dclController != null)
                        {
                            _dclController.Dispose();
                            _dclController = null;
                        }

                    }
                    base.Dispose(disposing);
                }
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "Dispose", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Dispose", ex);
			}
		}
		#endregion

		#region InitializeComponent()
		/// <summary>
		/// Button size, matching the button images drawn in OnPaint.
		/// </summary>
		private void InitializeComponent()
		{
			Size = new System.Drawing.Size(90,45);
		}
		#endregion

		#region AddItemsToDRAVEVIOMenu()
		/// <summary>
		/// Reads the site's start-panel types and appends one entry per item to the list made in
		/// the pre-phase; the site must implement ITafTPAppControlInfoSite or the cast throws and
		/// GenerateException handles it.
		/// </summary>
		private void AddItemsToDRAVEVIOMenu()
		{
			try
			{
				DRAVEVIOMenuItem newItem;
				ITafTPAppControlInfoSite itafTpsControlInfoSite = (ITafTPAppControlInfoSite)this._itafSite;

				TacStartPanelInfos startPanelInfos;
				itafTpsControlInfoSite.GetStartPanelTypes(out startPanelInfos);

				foreach(TacStartPanelInfo info in startPanelInfos)
				{
					// RunTime-tagged items never appear in this menu.
					if(info.ItemTag != TacStartPanelItemTag.RunTime)
					{
						newItem = new DRAVEVIOMenuItem();

						// Take all info from the the GetStartPanelTypes().
						newItem.Text = info.ItemDescription;
						newItem.AssemblyName = info.AssemblyName;
						newItem.ControlType = info.ControlType;
						newItem.ItemTag = info.ItemTag;
						newItem.EnabledInSysFail = info.EnabledInSysFail;
						newItem.Image = info.ItemImage;
						newItem.ResourceAssembly = info.ResourceAssembly;
						newItem.ResourceBaseName = info.ResourceBaseName;
						newItem.NoCloseBtn = info.NoCloseBtn;

						_dravevioMenuItems.Add(newItem);
					}
				}
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "AddItemsToDRAVEVIOMenu", ex);
			}
		}
		#endregion

		/// <summary>
		/// Runs on the UI thread through Invoke. It only acts when a menu form exists; a form
		/// created later gets the current _state through CreateForm instead.
		/// </summary>
		private void InvokeSysFail(object sender, System.EventArgs args)
		{
			try
			{
				// Set the new state if the Panel exists
				if(_form != null)
				{
					TpsDRAVEVIOMenu menu = _form as TpsDRAVEVIOMenu;
					if (menu != null)
						menu.SetSysFailState();
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "InvokeSysFail", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "InvokeSysFail", ex);
			}
		}
		
		#region Controller events
		/// <summary>
		/// Every state is recorded for OnMouseDown and CreateForm, but only SysFail triggers a
		/// reload, and Invoke blocks the event thread until the reload finishes.
		/// </summary>
		private void StateChange(object sender, StateTypeArgs data)
		{
			try
			{
				_state = data.State;
				if (_state == StateType.SysFail)
				{
					EventHandler dlg = new EventHandler(InvokeSysFail);
					this.Invoke(dlg, new object[] {this, null});
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "StateChange", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "StateChange", ex);
			}
		}
		/// <summary>
		/// Callback to handle the operating mode change events.
		/// </summary>
		/// <param name="sender">The sender object</param>
		/// <param name="data">The new operating mode</param>
		private void OperatingModeChange(object sender, OperatingModeTypeArgs data)
		{
			try
			{
				// Read by OnMouseDown to decide whether the access check applies.
				_opMode = data.OperatingMode;
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "OperatingModeChange", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "OperatingModeChange", ex);
			}
		}

		#endregion

		#endregion

		#region Overrides

		#region OnPaint()
		protected override void OnPaint(PaintEventArgs e)
		{
			try
			{
				// Picks the pressed or normal image from the current Pressed value before the base
				// paint runs.
				Image image = _img;

				_pressed = Pressed;
				if ( _pressed )
				{
					image = _imgPressed;
				}
				e.Graphics.DrawImage(image, 0, 0);
	
				base.OnPaint(e);
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "OnPaint", ex);
			}
		}
		#endregion

		#region OnMouseDown()
		/// <summary>
		/// The grant check runs only when the button is not already pressed, the state is not
		/// SysFail and the mode is Manual. The first grant with the menu-access name decides: value
		/// "false" restricts, any other value allows, and no such grant allows.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{

			try
			{	
				bool restricted = false;
				if ( !_pressed )
				{
					if(_state != StateType.SysFail && _opMode == OperatingModeType.Manual)
					{
						// Uses the user read during ITacSetup.Install.
						Grant[] userGrants = _dclController.GetUserGrants(_currentUser);
						foreach(Grant grant in userGrants)
						{
							if(grant.Name.Equals("FP_UAS_DRAVEVIO_MENU_ACCESS"))
							{
								if(!grant.Value.Equals("false"))
								{
									break;
								}
								else
								{
									restricted = true;
									break;
								}
							}
						}
					}
				}

				// A refused press shows the message box and skips base.OnMouseDown.
				if (restricted)
				{
					// Builds "<user label> <user>," then a newline and the access-denied text.
					String UASInfo = String.Format("{0} {1},\n{2}", _tpsRM.GetString("VIEWUAS_TXT_USER"), _currentUser, _tpsRM.GetString("VIEWUAS_TXT_ABBMENUACCDENIEDMSG"));
					GTPUMessageBox.Show(null, null, UASInfo, _tpsRM.GetString("VIEWUAS_TXT_ACCDENIED"), MessageBoxIcon.Hand, MessageBoxButtons.OK);
					return;		
				}
				
				base.OnMouseDown(e);
			}
			catch(Exception ex)
			{
				ExceptionHelp.HandleException(this, "OnMouseDown end", ex);
			}
		}
		#endregion

		#region GetNewFormPos()
		/// <summary>
		/// Places the form directly below the button. Example: a 45-high button at screen (100, 0)
		/// gives (100, 45); on an exception (0, 0) is returned.
		/// </summary>
		protected override System.Drawing.Point GetNewFormPos()
		{
			System.Drawing.Point formPos = new Point(0,0);
			try
			{
				// Passing true forces a full garbage collection before the form is positioned.
				System.GC.GetTotalMemory(true);

				// Lets get our location in screen pos
				System.Drawing.Point pos = PointToScreen(new System.Drawing.Point(0,0));
				formPos = new Point(pos.X, pos.Y + Bounds.Height);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "Point", ex);
			}
			return formPos;
		}
		#endregion

        #region CreateForm()
        /// <summary>
        /// A new menu is built from the current items, user and state each time, and kept in _form
        /// so InvokeSysFail can reach it.
        /// </summary>
        protected override TafFormBase CreateForm()
        {
			try
			{
                _form = new TpsDRAVEVIOMenu(_dravevioMenuItems, _currentUser, _state, _itafSite);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "CreateForm" , ex);
			}
            return _form;
        }
        #endregion

		#endregion

		#region ITacSetup Members
		#region Uninstall()
		/// <summary>
		/// Drops the site and removes the controller handlers added in ITacSetup.Install; the
		/// controller itself is disposed in Dispose.
		/// </summary>
		void ITacSetup.Uninstall()
		{
			try
			{
				_itafSite = null;
				if (_dclController != null)
				{
					_dclController.StateChange -= new StateChangeHandler(StateChange);
					_dclController.OperatingModeChange -= new OperatingModeChangeHandler(OperatingModeChange);
				}
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "ITacSetup.Uninstall", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ITacSetup.Uninstall", ex);
			}
		}
		#endregion
		#endregion

		#region ITacSetupPrePhase Members
		#region Install()
		/// <summary>
		/// First phase: creates the item list and resource manager that the later phases and
		/// OnPaint need, and loads both button images.
		/// </summary>
		bool ITacSetupPrePhase.Install(object tafSite, object initData)
		{
			try
			{
				_form = null;
				_currentUser = string.Empty;

				_dravevioMenuItems = new ArrayList();
                _tpsRM = new TpsResourceManager();

				InitializeComponent();

				_img = _tpsRM.GetImage("TpsDravevioButton.png");
				_imgPressed = _tpsRM.GetImage("TpsDravevioButtonSel.png");

				// Name the class instance
				Name = "ABBbutton";

			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "ITacSetupPrePhase.Install", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ITacSetupPrePhase.Install", ex);
			}
			return true;
		}
		#endregion
		#endregion

		#region ITacSetup Members
		#region Install()
		/// <summary>
		/// Main phase: reads the initial state and operating mode before subscribing, so
		/// OnMouseDown and CreateForm have values before any event arrives.
		/// </summary>
		bool ITacSetup.Install(object tafSite, object initData)
		{
			try
			{
				// Get the Controller site.
				_itafSite = tafSite as ITafSite;

				// Setup a DCL controller instance.
				_dclController = new DRAVEVIO.Robotics.Dcl.Controller();
				// Get the current state and register for the state changes.
				_state = _dclController.State;
				_dclController.StateChange += new StateChangeHandler(StateChange);

				// Get the current operating mode register for the changes.
				this._opMode = _dclController.OperatingMode;
				_dclController.OperatingModeChange += new OperatingModeChangeHandler(OperatingModeChange);

				// Fills _currentUser, which the pre-phase set to empty.
				_dclController.GetCurrentUser(out _currentUser);
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "ITacSetup.Install", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ITacSetup.Install", ex);
			}
			return true;
		}
		#endregion
		#endregion

		#region ITacSetupPostPhase Members
		#region Install()
		/// <summary>
		/// Last phase: needs _dravevioMenuItems from the pre-phase and _itafSite from the main
		/// phase, so it must run after both.
		/// </summary>
		bool ITacSetupPostPhase.Install(object tafSite, object initData)
		{
			try
			{
				// Add the menu items to the FormBase.
				AddItemsToDRAVEVIOMenu();
			}
			catch(GeneralException ex)
			{
				ExceptionHelp.ReThrowException(this, "ITacSetupPostPhase.Install", ex);
			}
			catch(Exception ex)
			{
				ExceptionHelp.GenerateException(this, "ITacSetupPostPhase.Install", ex);
			}
			return true;
		}
		#endregion
		#endregion
	}
	#endregion
}
