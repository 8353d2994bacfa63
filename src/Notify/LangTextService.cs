/*
 * Sets the UI culture of the calling thread and the default for threads created afterwards,
 * through one shared instance.
 */
using System.Globalization;
using System.Threading;

namespace HID_App.Notify
{
	/// <summary>
	/// 界面语言切换
	/// </summary>
	public class LangTextService
	{
		public static LangTextService Current { get; } = new LangTextService();

		public void ChangedCulture(string name)
		{
			CultureInfo culture = CultureInfo.GetCultureInfo(name);
			Thread.CurrentThread.CurrentUICulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;
		}
	}
}
