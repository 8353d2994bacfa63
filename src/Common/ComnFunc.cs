/*
 * Stores string values under HKEY_CURRENT_USER\Software\appName and reads binary or XML-serialized
 * files, returning status codes on read failure instead of throwing.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace Common
{
	/// <summary>
	/// 注册表与文件读写
	/// </summary>
	public static class ComnFunc
	{
		public static string LoadRegistry(string appName, string keyName)
		{
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\" + appName))
			{
				// Yields null when the subkey or value is absent; non-string values come back
				// through ToString.
				return key?.GetValue(keyName)?.ToString();
			}
		}

		public static void SaveRegistry(string appName, string keyName, string value)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\" + appName))
			{
				key.SetValue(keyName, value);
			}
		}

		//返回 0成功；1文件打开失败；2取消
		public static int LoadBinFile(ref byte[] data, ref string fileName, bool openDialog)
		{
			if (openDialog)
			{
				OpenFileDialog dialog = new OpenFileDialog();
				// Here fileName holds an extension used as both filter label and pattern, e.g.
				// "bin" gives "bin (*.bin)|*.bin".
				dialog.Filter = String.Format("{0} (*.{0})|*.{0}", fileName);
				if (dialog.ShowDialog() != true)
				{
					return 2;
				}
				fileName = dialog.FileName;
			}
			try
			{
				data = File.ReadAllBytes(fileName);
			}
			catch (Exception)
			{
				return 1;
			}
			return 0;
		}

		public static void SaveBinFile(byte[] data, string fileName)
		{
			File.WriteAllBytes(fileName, data);
		}

		public static bool LoadXML(ref object obj, Type type, string fileName)
		{
			try
			{
				using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
				{
					// On any failure obj is left unchanged; callers must cast the result to type.
					obj = new XmlSerializer(type).Deserialize(fs);
				}
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}
	}
}
