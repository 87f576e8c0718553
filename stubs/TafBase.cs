// Stand-in for the pendant framework's base (DRAVEVIO.Robotics.Taf.Base): console, timer,
// exception helpers, the reflector message bus, the site interfaces and the pop-up form base.
// Only what the panel and the example host call, written from how they call it.

using System;
using System.Collections.Generic;
using System.Windows.Forms;

using DRAVEVIO.Robotics.WinCore.TPAppFwk.Base;

namespace DRAVEVIO.Robotics.Taf.Base
{
	#region Console and timer
	public static class TafConsole
	{
		public static void WriteLine(string format, params object[] args)
		{
			Console.WriteLine(format, args);
		}
	}

	public static class TafTimer
	{
		public static int GetTickCount
		{
			get { return Environment.TickCount; }
		}
	}
	#endregion

	#region Exceptions
	public class GeneralException : Exception
	{
		public GeneralException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	public static class ExceptionHelp
	{
		/// <summary>
		/// Throws a GeneralException that names the class and method, with ex inside.
		/// </summary>
		public static void GenerateException(object source, string method, Exception ex)
		{
			throw new GeneralException(source.GetType().Name + "." + method + ": " + ex.Message, ex);
		}

		public static void ReThrowException(object source, string method, GeneralException ex)
		{
			throw ex;
		}

		public static void HandleException(object source, string method, Exception ex)
		{
			Console.WriteLine("{0}.{1}: {2}", source.GetType().Name, method, ex);
		}

		public static void TraceHandledSystemExceptions(object source, string method, Exception ex)
		{
			HandleException(source, method, ex);
		}
	}
	#endregion

	#region Reflector
	public delegate void TafReflectorEventHandler(object sender, TafReflectionMessage message);

	public class TafReflectionMessage
	{
		public readonly string Category;
		public readonly string Message;
		public readonly object Sender;
		public object Data;

		public TafReflectionMessage(string category, string message, object sender)
		{
			Category = category;
			Message = message;
			Sender = sender;
		}
	}

	/// <summary>
	/// The framework's message bus: a message reaches each handler subscribed to its category.
	/// </summary>
	public static class TafReflector
	{
		private static readonly List<KeyValuePair<string, TafReflectorEventHandler>> _subscriptions = new List<KeyValuePair<string, TafReflectorEventHandler>>();

		public static void SubscribeCategory(object subscriber, TafReflectorEventHandler handler, string[] categories)
		{
			lock (_subscriptions)
			{
				foreach (string category in categories)
				{
					_subscriptions.Add(new KeyValuePair<string, TafReflectorEventHandler>(category, handler));
				}
			}
		}

		/// <summary>
		/// Removal goes by handler and category; the subscriber may be null.
		/// </summary>
		public static void UnsubscribeCategory(object subscriber, TafReflectorEventHandler handler, string[] categories)
		{
			lock (_subscriptions)
			{
				_subscriptions.RemoveAll(s => s.Value == handler && Array.IndexOf(categories, s.Key) >= 0);
			}
		}

		public static void SendTafReflectorMessage(TafReflectionMessage msg)
		{
			KeyValuePair<string, TafReflectorEventHandler>[] copy;
			lock (_subscriptions)
			{
				// A handler may unsubscribe while it runs, so the list is copied first.
				copy = _subscriptions.ToArray();
			}
			foreach (KeyValuePair<string, TafReflectorEventHandler> s in copy)
			{
				if (s.Key == msg.Category)
				{
					s.Value(msg.Sender, msg);
				}
			}
		}
	}
	#endregion

	#region Sites
	public interface ITafSite
	{
		bool LaunchTPAppControl(ref TacLaunchInfo info, out TacContainerContext context);
	}

	public interface ITafTPAppControlInfoSite
	{
		void GetStartPanelTypes(out TacStartPanelInfos infos);
	}
	#endregion

	#region TafFormBase
	/// <summary>
	/// A form shown as a borderless pop-up. OnCustomClosed tells its launcher that it is done.
	/// </summary>
	public class TafFormBase : Form
	{
		internal event EventHandler CustomClosed;

		public TafFormBase()
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			ShowInTaskbar = false;
		}

		protected virtual void OnCustomClosed(EventArgs e)
		{
			if (CustomClosed != null)
			{
				CustomClosed(this, e);
			}
		}
	}
	#endregion
}
