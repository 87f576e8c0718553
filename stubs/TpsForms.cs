// Stand-in for the pendant's controls (DRAVEVIO.Robotics.Tps.Windows.Forms) and resources
// (DRAVEVIO.Robotics.Tps.Resources), built on System.Windows.Forms.
// Only what the panel calls, written from how it calls it.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DRAVEVIO.Robotics.Tps.Windows.Forms
{
	#region ListView
	public enum SortOrder
	{
		None,
		Ascending,
		Descending
	}

	/// <summary>
	/// The pendant's list: one click on an entry activates it; a disabled entry is not activated.
	/// </summary>
	public class ListView : System.Windows.Forms.ListView
	{
		public bool SelectionEnabledOverScrollbuttons;
		public int ItemHeigth;

		public ListView()
		{
			Activation = ItemActivation.OneClick;
			MultiSelect = false;
		}

		public ListViewItem SelectedItem
		{
			get { return SelectedItems.Count > 0 ? (ListViewItem)SelectedItems[0] : null; }
		}

		public new SortOrder Sorting
		{
			get { return (SortOrder)base.Sorting; }
			set { base.Sorting = (System.Windows.Forms.SortOrder)value; }
		}

		public int BorderSize
		{
			get { return BorderStyle == BorderStyle.None ? 0 : 1; }
			set { BorderStyle = value == 0 ? BorderStyle.None : BorderStyle.FixedSingle; }
		}

		protected override void OnItemActivate(EventArgs e)
		{
			if (SelectedItem != null && !SelectedItem.Enabled)
			{
				return;
			}
			base.OnItemActivate(e);
		}
	}

	public class ListViewItem : System.Windows.Forms.ListViewItem
	{
		private bool _enabled = true;

		public string ItemName;

		/// <summary>
		/// A disabled item is drawn greyed.
		/// </summary>
		public bool Enabled
		{
			get { return _enabled; }
			set
			{
				_enabled = value;
				ForeColor = value ? SystemColors.WindowText : SystemColors.GrayText;
			}
		}
	}
	#endregion

	#region TpsControl
	public static class TpsControl
	{
		public static readonly Color DRAVEVIO_BG_Head_B = Color.FromArgb(60, 90, 160);
	}
	#endregion

	#region GTPUMessageBox
	/// <summary>
	/// The pendant's message box: shown without waiting for it to be closed; the callback runs
	/// when it closes.
	/// </summary>
	public static class GTPUMessageBox
	{
		public static void Show(Control owner, EventHandler callback, string text, string caption, MessageBoxIcon icon, MessageBoxButtons buttons)
		{
			Form box = new Form();
			box.Text = caption;
			box.ClientSize = new Size(360, 140);
			box.FormBorderStyle = FormBorderStyle.FixedDialog;
			Label label = new Label();
			label.Text = text;
			label.Dock = DockStyle.Fill;
			Button ok = new Button();
			// The panel asks only for MessageBoxButtons.OK.
			ok.Text = "OK";
			ok.Dock = DockStyle.Bottom;
			ok.Click += delegate { box.Close(); };
			box.Controls.Add(label);
			box.Controls.Add(ok);
			if (callback != null)
			{
				box.FormClosed += delegate { callback(box, EventArgs.Empty); };
			}
			box.Show(owner);
		}
	}
	#endregion
}

namespace DRAVEVIO.Robotics.Tps.Resources
{
	/// <summary>
	/// Reads the strings (key=value lines of Resources/*.txt) and images of Resources/ beside
	/// the program.
	/// </summary>
	public class TpsResourceManager
	{
		private readonly string _folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
		private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

		public TpsResourceManager()
		{
			foreach (string file in Directory.GetFiles(_folder, "*.txt"))
			{
				foreach (string line in File.ReadAllLines(file))
				{
					int eq = line.IndexOf('=');
					if (eq > 0)
					{
						_strings[line.Substring(0, eq)] = line.Substring(eq + 1);
					}
				}
			}
		}

		public string GetString(string key)
		{
			string value;
			return _strings.TryGetValue(key, out value) ? value : null;
		}

		public Image GetImage(string name)
		{
			return Image.FromFile(Path.Combine(_folder, name));
		}
	}
}
