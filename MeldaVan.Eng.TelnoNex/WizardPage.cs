using System;
using System.Windows;
using System.Windows.Controls;

namespace MeldaVan.Eng.TelnoNex
{
	/// <summary>
	/// Tells the wizard whether its Previous and Next buttons may be used.
	/// </summary>
	public delegate void PageReadyDelegate(object sender, bool bPrev, bool bNext);

	/// <summary>
	/// Progress of an upgrade, 0 to 100, with two lines of text.
	/// </summary>
	public delegate void ShowProgressDelegate(object sender, double progress, string msg1, string msg2);

	/// <summary>
	/// A change of an upgrade's state, with two lines of text.
	/// </summary>
	public delegate void DoneUpgradeDelegate(object sender, TaskState state, string msg1, string msg2);

	/// <summary>
	/// A page of the wizard. The wizard calls OnLoad when it shows the page and OnUnload when it
	/// leaves it; PageLoaded runs each time the page is loaded into the window and, unless a page
	/// overrides it, enables both buttons.
	/// </summary>
	public class WizardPage : UserControl
	{
		#region Private Members
		protected bool _PageLoaded = false;
		protected Session _Device = null;
		protected PageReadyDelegate _PageReady = null;
		#endregion

		#region Constructors
		public WizardPage()
		{
			Loaded += PageLoaded;
		}

		public WizardPage(PageReadyDelegate pageReady)
			: this()
		{
			_PageReady = pageReady;
		}
		#endregion

		#region Methods
		public void Ready(object sender, bool bPrev, bool bNext)
		{
			if (_PageReady != null)
				_PageReady(sender, bPrev, bNext);
		}

		public virtual void OnLoad()
		{
		}

		public virtual void OnUnload()
		{
		}

		public virtual void Close()
		{
		}

		public virtual void LoadStrings()
		{
		}

		public virtual void PageLoaded(object sender, RoutedEventArgs e)
		{
			Ready(this, true, true);
		}
		#endregion
	}
}
