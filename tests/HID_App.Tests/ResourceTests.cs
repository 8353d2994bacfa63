using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace HID_App.Tests
{
	public class ResourceTests
	{
		static readonly Assembly App = typeof(HID_App.BootConfig).Assembly;

		[Fact]
		public void StartupUriFindsTheMainWindowPage()
		{
			// WPF compiles XAML pages into "<assembly>.g.resources" under lowercase .baml names,
			// and StartupUri resolves them there.
			using (ResourceReader reader = new ResourceReader(App.GetManifestResourceStream("HID_App.g.resources")))
			{
				Assert.Contains("mainwindow.baml", reader.Cast<DictionaryEntry>().Select(e => (string)e.Key));
			}
		}

		[Fact]
		public void EveryMessageHasEnglishTextWithItsDefaultsPlaceholders()
		{
			ResourceManager messages = new ResourceManager("HID_App.text_res.MSG_Language", App);
			string source = File.ReadAllText(Path.Combine(RepoRoot(), "src", "MainWindow.xaml.cs"));
			// Only calls whose default is one string literal without escaped quotes match. Group 1
			// is the key, and group 2 is the still-escaped default text.
			MatchCollection calls = Regex.Matches(source, "MsgResourceGet\\(\"(\\w+)\", \"([^\"]*)\"\\)");
			// This is the number of distinct message keys in MainWindow. Adding or removing a
			// message changes it.
			Assert.Equal(48, calls.Select(c => c.Groups[1].Value).Distinct().Count());
			foreach (Match call in calls)
			{
				string key = call.Groups[1].Value;
				string english = messages.GetString(key, CultureInfo.GetCultureInfo("en-US"));
				Assert.False(english == null, key);
				// Only {n:fmt} placeholders, newlines and tabs are compared, in order, so the
				// English text may differ in wording.
				Assert.Equal(Marks(Regex.Unescape(call.Groups[2].Value)), Marks(english));
				//中文回落到代码中的默认值
				Assert.Null(messages.GetString(key, CultureInfo.GetCultureInfo("zh-CN")));
			}
		}

		[Fact]
		public void BootImagesFitBelowTheUserInfo()
		{
			ResourceManager resources = new ResourceManager("HID_App.Properties.Resources", App);
			foreach (string name in new[] { "WELNETIX1821BootFS", "WELNETIX1821BootHS", "WELNETIX1823BootFS", "WELNETIX1823BootHS", "AP5532BootFS" })
			{
				byte[] image = (byte[])resources.GetObject(name);
				Assert.InRange(image.Length, 1, 0x4000);
			}
		}

		static string Marks(string text)
		{
			return string.Join(" ", Regex.Matches(text, "\\{\\d+:\\w+\\}|\\n|\\t").Select(m => m.Value));
		}

		static string RepoRoot()
		{
			string dir = System.AppContext.BaseDirectory;
			// This walks up from the output folder. If no ancestor has "src", GetDirectoryName
			// ends at null and Path.Combine throws.
			while (!Directory.Exists(Path.Combine(dir, "src")))
			{
				dir = Path.GetDirectoryName(dir);
			}
			return dir;
		}
	}
}
