/*
 * Runs a WPF tool that finds one programmable HID device, reads the user-code header stored in its
 * flash, and writes a new code image, a header and a serial number to it. It does this through
 * fixed-layout command reports (HidOutCmd) and data reports (HidOutData), each answered by a reply
 * in HidIn. ButtonFileOpen turns a .bin and its matching .xml into LoadData and UserCodeInfoNew,
 * and UpdateCode then runs ProgressCodeUpdate and ProgressSNUpdate, or their FullSpeed variants
 * chosen by product ID, on worker threads while pumping UI messages until threadEnd is set.
 * Workers and the UI share tbString: workers rewrite it and queue ProgressTextUpdate through the
 * dispatcher to show it. In batch mode, started by ButtonStart, USB insert and remove watchers
 * reopen each newly attached device and rerun the update, and SaveLog appends the counted results
 * to per-year log files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.Win32;
//USB热插拔
using System.Management;
using System.Threading;

using System.IO;
using System.Xml.Serialization;
using System.Windows.Ink;

using WPFUsbView;
using Splash.IO.PORTS;
using System.Globalization;
using Common;

using HID_App.Notify;

namespace HID_App
{
	/// <summary>
	/// MainWindow.xaml 的交互逻辑
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Appended to the localized window title in the constructor.
		/// </summary>
		private string __Version = "V1.54";

		/// <summary>
		/// Selects the embedded boot images and the title text. Values 0 and 1 load both a
		/// full-speed and a high-speed boot image, and 2 loads only the full-speed one, which is
		/// why ButtonFileCreate touches bootBinHS only when icType is below 2. As a field with no
		/// initializer it starts at 0.
		/// </summary>
		private int icType;

		//loadDataTemp, LoadData, checkSum
		private byte[] loadDataTemp, LoadData, bootBin, bootBinHS;
		/// <summary>
		/// Backing store for UsbVidOld, UsbPidOld, UsbVidNew and UsbPidNew at indices 0 to 3;
		/// writing through those properties also refreshes the matching text boxes.
		/// </summary>
		private ushort[] IDValue = new ushort[4];
		/// <summary>
		/// Holds one digit (0 to 9) per byte, filled from TextBoxSN when it loses focus.
		/// ButtonIdUpdate copies it into its report at byte 19, and 19 + 25 = 44 bytes still fits
		/// in the 64-byte report.
		/// </summary>
		private byte[] SNValue = new byte[25];
		/// <summary>
		/// Reply buffer shared by every ReadUSB call. The update routines treat byte 1 == 0x02,
		/// byte 2 == the echoed operation and byte 3 == 0 as success, and read replies carry their
		/// data from byte 3.
		/// </summary>
		private byte[] HidIn = new byte[1024];
		/// <summary>
		/// Data report layout: byte 0 is the report ID (0x52 for 1024-byte transfers, 0x51 for
		/// 64-byte ones), bytes 1-2 the payload length, bytes 3-4 the offset within the current
		/// block, and the payload starts at byte 5. A 1024-byte report therefore carries up to 1019
		/// bytes and a 64-byte one up to 59.
		/// </summary>
		private byte[] HidOutData = new byte[1024];
		/// <summary>
		/// Command report with report ID 0x50: bytes 1-2 select the operation, bytes 3-5 a 24-bit
		/// little-endian flash address, bytes 6-8 a 24-bit length and byte 9 an extra erase
		/// parameter. Each step overwrites only the bytes it sets, so bytes from the previous
		/// command stay in place.
		/// </summary>
		private byte[] HidOutCmd = new byte[1024];
		/// <summary>
		/// Serial block written to flash. Byte 0 holds 0x1E, equal to the array length 30, byte 1
		/// holds 0x03, and bytes 2 to 29 hold 14 two-byte characters (ASCII code, then 0x00). The
		/// iSNNew setter builds it; ProgressSNUpdate sends bytes 4-29 first and bytes 0-3 last.
		/// </summary>
		private byte[] iSN = new byte[30];

		/// <summary>
		/// 64-byte reports used by the ID update, the device test and the boot-mode request, kept
		/// apart from the 1024-byte update buffers.
		/// </summary>
		private byte[] HidReportIn = new byte[64];//according dev spec
		private byte[] HidReportOut = new byte[64];//according dev spec

		/// <summary>
		/// Arms the insert handler for one update per remove/insert cycle. The remove handler sets
		/// it when no accepted device is left, and the insert handler clears it before opening, so
		/// a second insert event before the next removal does nothing.
		/// </summary>
		private bool curUpdateEnable = false;
		/// <summary>
		/// Batch mode flag, set by ButtonStart and cleared by ButtonStop. While it is set,
		/// UsbDeviceRefresh skips devices that are not in UsbVIDPID, and the display starts with a
		/// counter summary that ProgressUpdateExit rewrites in place.
		/// </summary>
		private bool isUpdateRunning = false;
		private int countTimeout;
		/// <summary>
		/// Each update run raises its error counter first and moves one count from error to OK only
		/// after its last step succeeds. A run that stops at any step therefore stays counted as an
		/// error.
		/// </summary>
		private int countOK = 0;
		private int countError = 0;
		private int countOKSN = 0;
		private int countErrorSN = 0;
		/// <summary>
		/// Number of confirmation dialogs WarningMsg may still show. ButtonStart and
		/// ButtonCodeUpdate_Click set it to 1 and WarningMsg decrements it, so later serial writes
		/// in the same batch run without asking.
		/// </summary>
		private int warningMsgCnt = 0;

		/// <summary>
		/// Completion signal for UpdateCode's wait loop. ProgressUpdateExit sets it on every worker
		/// return path, the remove handler also sets it, and UpdateCode clears it before starting
		/// each worker.
		/// </summary>
		private bool threadEnd = false;
		/// <summary>
		/// Looks the key up in the current MSG_Language culture and returns def when the resource
		/// manager finds nothing. A missing translation therefore shows the built-in Chinese text
		/// instead of null.
		/// </summary>
		public string MsgResourceGet(string key, string def)
		{
			string res = text_res.MSG_Language.ResourceManager.GetString(key, text_res.MSG_Language.Culture);
			res = res == null ? def : res;
			return res;
		}
		// 导入Windows的API接口
		[DllImport("hid.dll")]
		public static extern void HidD_GetHidGuid(ref Guid HidGuid);

		/// <summary>
		/// Text buffer shared between worker threads and the UI. UpdateCode seeds it with the
		/// display contents, workers append to it and rewrite it, and ProgressTextUpdate copies it
		/// back to TextBox_Display on the UI thread.
		/// </summary>
		string tbString = null;
		/// <summary>
		/// File name of the loaded binary without its directory; SaveLog writes it into the code
		/// log.
		/// </summary>
		string codeFileName = null;

		/// <summary>
		/// Set only after both the .bin and its .xml have been accepted. UpdateCode,
		/// ButtonFileCreate and the upgrade checkbox check it before using the loaded data.
		/// </summary>
		bool fileLoadFlag = false;
		/// <summary>
		/// Set by UsbDeviceRefresh when a device outside UsbVIDPID answers the probe call with 0.
		/// UsbDeviceOpen then sends such a device the boot-mode request instead of reading its
		/// header.
		/// </summary>
		bool isUserDeviceWELNETIX = false;
		/// <summary>
		/// True only while DeviceOpenEnterBootMode reopens the device. The nested UsbDeviceOpen
		/// call then falls into its failure branch instead of sending the boot-mode request again.
		/// </summary>
		bool enterBootModeFlag = false;

		/// <summary>
		/// Sum of every file byte, kept as a 32-bit value; it is shown as the byte checksum and
		/// stored in the header.
		/// </summary>
		uint codeChecksum = 0;
		/// <summary>
		/// Sum of the file read as little-endian 32-bit words. The bytes missing from a final
		/// partial word count as 0xFF.
		/// </summary>
		uint codeChecksum32Bit = 0;

		/// <summary>
		/// 256-byte header image. Bytes 0-3 hold the sum of bytes 4-31, bytes 4-31 the fields
		/// written by UserInfoEncode, bytes 30-31 the length of the info text, and from byte 32 up
		/// to 224 bytes of that text. Bytes 30-31 overlap the last word UserInfoEncode writes and
		/// are overwritten afterwards.
		/// </summary>
		private byte[] UserCodeInfoNew = new byte[256];
		/// <summary>
		/// UTF-8 bytes of TextBoxVerInfo, refreshed before each update or file creation; only the
		/// first 224 bytes reach the header.
		/// </summary>
		byte[] infoData;

		/// <summary>
		/// Transfer length used by ButtonReset_Click. UsbDeviceOpen sets it to 1024 for product ID
		/// 0x30af and to 64 for the other device types it opens.
		/// </summary>
		int WriteFilePackSize = 64;

		/// <summary>
		/// Serial value when the batch started, written to the serial log as 14 digits.
		/// </summary>
		private ulong SerialStart;
		/// <summary>
		/// Cached checkbox states. The checkbox click handlers update them, and they decide which
		/// update steps run and which summary text is shown.
		/// </summary>
		private bool bStateCheckBoxSNEn;
		private bool bStateCheckBoxCodeEn;

		/// <summary>
		/// Flash address of the serial area, 0x30000 by default; ProgressSNUpdate erases 256 bytes
		/// there.
		/// </summary>
		uint SNAddress;
		/// <summary>
		/// The setter renders the value in decimal and hands it to iSNNew, which pads it, rebuilds
		/// iSN, updates the text box and stores the parsed number back into u64SN. The getter reads
		/// u64SN directly.
		/// </summary>
		private ulong u64SNNew
		{
			get => u64SN;
			set
			{
				// Decimal rendering, so for example 123 becomes "123" before padding.
				string sn = Convert.ToString(value);
				iSNNew = sn;
			}
		}
		private ulong u64SN;
		private string sSN;
		/// <summary>
		/// Keeps the raw text in sSN and writes up to 14 characters into iSN. It then pads sSN on
		/// the right with '0' to 14 characters and parses it into u64SN. Right padding scales short
		/// values: "123" becomes "12300000000000". Text longer than 14 characters stays whole in
		/// sSN and u64SN, but only its first 14 characters reach iSN.
		/// </summary>
		private string iSNNew
		{
			get => sSN;
			set
			{
				sSN = value;
				iSN[0] = 0x1E;
				iSN[1] = 0x03;
				int len = value.Length;
				// Character i goes to iSN[2 + 2i] with a zero high byte; for example, the third
				// character lands at index 6 and index 7 is cleared.
				for (int i = 0; i < 14; i++)
				{
					if (i < len)
					{
						iSN[(i + 1) * 2] = System.Text.Encoding.ASCII.GetBytes(sSN.Substring(i, 1))[0];
						iSN[(i + 1) * 2 + 1] = 0x00;
					}
					else
					{
						// Positions past the end of the text get a '0' low byte; their high byte
						// keeps whatever it held before.
						iSN[(i + 1) * 2] = (byte)'0';
					}
				}
				// Number of '0' characters still needed to reach 14; it is zero or negative when
				// the text is already long enough, so the loop below adds nothing.
				len = 14 - len;
				while (len > 0)
				{
					sSN = sSN + "0";
					len--;
				}
				TextBoxSNValue.Text = sSN;
				// Convert.ToUInt64 throws on non-digits; TextBox_PreviewTextInput limits
				// TextBoxSNValue to digits, and 14 digits fit in a ulong.
				u64SN = Convert.ToUInt64(sSN);
			}
		}
		/// <summary>
		/// Stores the address and shows it as 8 hex digits. TextBox_LostFocus assigns the current
		/// value back to restore the display after bad input.
		/// </summary>
		private uint SNAddressNew
		{
			get => SNAddress;
			set
			{
				SNAddress = value;
				TextBoxSNAddr.Text = String.Format("{0:X8}", value);
			}
		}
		/// <summary>
		/// UsbDeviceRefresh fills the old VID/PID pair from the attached device, while the new pair
		/// is edited only through its text boxes. Each setter writes IDValue and shows the value as
		/// 4 hex digits.
		/// </summary>
		private ushort UsbVidOld
		{
			get => IDValue[0];
			set
			{
				IDValue[0] = value;
				TextBoxCurVID.Text = String.Format("{0:X4}", value);
			}
		}
		private ushort UsbPidOld
		{
			get => IDValue[1];
			set
			{
				IDValue[1] = value;
				TextBoxCurPID.Text = String.Format("{0:X4}", value);
			}
		}
		private ushort UsbVidNew
		{
			get => IDValue[2];
			set
			{
				IDValue[2] = value;
				TextBoxNewVID.Text = String.Format("{0:X4}", value);
			}
		}
		private ushort UsbPidNew
		{
			get => IDValue[3];
			set
			{
				IDValue[3] = value;
				TextBoxNewPID.Text = String.Format("{0:X4}", value);
			}
		}

		/// <summary>
		/// Rows of (vendor ID, product ID) that UsbDeviceRefresh accepts without probing.
		/// UsbDeviceOpen maps product ID 0x30af to the 1024-byte routines and 0x30ad to the 64-byte
		/// ones.
		/// </summary>
		ushort[,] UsbVIDPID = new ushort[2, 2]{
			{ 0x0a67, 0x30ad },
			{ 0x0a67, 0x30af }
		};

		/// <summary>
		/// Timings in milliseconds: 500 per USB write or read, 1 between a command and its reply,
		/// and 100 before some follow-up commands.
		/// </summary>
		const int USBCOMMANDTIMEOUT = 500;
		const int USBCOMMANDSLEEP = 1;
		const int USBCOMMANDWAIT = 100;

		//WPF USB Device
		ExternDevice.USBDevice USBDev = new ExternDevice.USBDevice();

		/// <summary>
		/// Last device accepted by UsbDeviceRefresh. UsbDeviceOpen opens its DevicePath, and its
		/// ProductID chooses the full-speed or high-speed routines.
		/// </summary>
		ExternDevice.HIDD_VIDPID vptmp;
		/// <summary>
		/// Set once a device has been opened and its header read or found empty; it gates
		/// UpdateCode, the ID update and the reset command.
		/// </summary>
		bool UsbDeviceOpenFlag = false;
		/// <summary>
		/// Fills the defaults, restores the saved language choice and loads the boot images for
		/// icType. It then counts the attached devices once and subscribes to USB insert/remove
		/// events polled every 200 ms.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();
			UsbVidOld = 0x0000;
			UsbPidOld = 0x0000;
			UsbVidNew = 0x0000;
			UsbPidNew = 0x0000;
			// Report IDs of the 1024-byte data and command reports. The full-speed routines switch
			// HidOutData[0] to 0x51, and ProgressSNUpdate and ProgressCodeUpdate set it back to
			// 0x52.
			HidOutData[0] = 0x52;
			HidOutCmd[0] = 0x50;

			// Default serial area address; setting it through SNAddressNew also fills
			// TextBoxSNAddr.
			SNAddressNew = 0x30000;

			// The default serial is the current year, month and day as eight digits followed by
			// six zeros. That makes 14 digits, so iSNNew adds no padding.
			u64SNNew = ((UInt64)((DateTime.Now.Year * 10000) + (DateTime.Now.Month * 100) + DateTime.Now.Day)) * 1000000;

			bStateCheckBoxSNEn = CheckBoxSNEn.IsChecked.Value;
			bStateCheckBoxCodeEn = CheckBoxUpgrageEn.IsChecked.Value;

			// The stored index is applied only when it parses as an integer; otherwise the combo
			// box keeps its initial selection.
			int lang = 0;
			if (int.TryParse(ComnFunc.LoadRegistry("A0Update", "Lang"), out lang))
			{
				System.Console.Write(lang.ToString());
				this.cbLang.SelectedIndex = lang;
			}

			// Each branch copies the embedded resource images into new arrays sized to them, so
			// ButtonFileCreate works on its own copies.
			if (icType == 0)
			{
				this.Title = MsgResourceGet("__title_1821", "WELNETIX1821Update") + __Version;

				bootBin = new byte[Properties.Resources.WELNETIX1821BootFS.Length];
				Buffer.BlockCopy(Properties.Resources.WELNETIX1821BootFS, 0, bootBin, 0, Properties.Resources.WELNETIX1821BootFS.Length);
				bootBinHS = new byte[Properties.Resources.WELNETIX1821BootHS.Length];
				Buffer.BlockCopy(Properties.Resources.WELNETIX1821BootHS, 0, bootBinHS, 0, Properties.Resources.WELNETIX1821BootHS.Length);
			}
			else if (icType == 1)
			{
				this.Title = MsgResourceGet("__title_1823", "WELNETIX1823Update") + __Version;

				bootBin = new byte[Properties.Resources.WELNETIX1823BootFS.Length];
				Buffer.BlockCopy(Properties.Resources.WELNETIX1823BootFS, 0, bootBin, 0, Properties.Resources.WELNETIX1823BootFS.Length);
				bootBinHS = new byte[Properties.Resources.WELNETIX1823BootHS.Length];
				Buffer.BlockCopy(Properties.Resources.WELNETIX1823BootHS, 0, bootBinHS, 0, Properties.Resources.WELNETIX1823BootHS.Length);
			}
			else if (icType == 2)
			{
				this.Title = MsgResourceGet("__title_5532", "AP5532Update") + __Version;

				bootBin = new byte[Properties.Resources.AP5532BootFS.Length];
				Buffer.BlockCopy(Properties.Resources.AP5532BootFS, 0, bootBin, 0, Properties.Resources.AP5532BootFS.Length);
			}
			// Sets vptmp and the old VID/PID display from whatever is attached at start-up; the
			// device is not opened here.
			UsbDeviceRefresh();

			// The two handlers are called from the event watcher's thread, which is why both
			// marshal their work through Dispatcher.Invoke.
			USBDev.AddUSBEventWatcher(USBInsertEventHandler, USBRemoveEventHandler, new TimeSpan(0, 0, 0, 0, 200));
		}

		/// <summary>
		/// Saves the logs before the device is closed and the language index is stored.
		/// Environment.Exit then ends the process, including any update thread still running.
		/// </summary>
		private void WindowClosed(object sender, EventArgs e)
		{
			SaveLog();
			if (USBDev.IsUSBOpen)
			{
				USBDev.CloseUSB();
			}
			ComnFunc.SaveRegistry("A0Update", "Lang", this.cbLang.SelectedIndex.ToString());
			System.Environment.Exit(0);
		}

		/// <summary>
		/// Same set-up as the constructor, but with a one-second polling interval.
		/// </summary>
		private void USBPortInitial()
		{
			UsbDeviceRefresh();
			//USBInsertEventHandler升级刷新界面参数
			USBDev.AddUSBEventWatcher(new EventArrivedEventHandler(USBInsertEventHandler), new EventArrivedEventHandler(USBRemoveEventHandler), new TimeSpan(0, 0, 1));
		}

		/// <summary>
		/// Returns how many attached HID devices are accepted. A device matching a UsbVIDPID row is
		/// accepted directly. Any other device is skipped in batch mode, or else opened through a
		/// separate probe handle and accepted only if the probe call returns 0. The count starts at
		/// the total and drops by one per rejected device: three devices with one table match and
		/// two failed probes give 1. The last accepted device sets vptmp and the old IDs.
		/// </summary>
		int UsbDeviceRefresh()
		{
			Guid WinClassGuid = new Guid();
			Guid HidGuid = new Guid();
			// HidD_GetHidGuid fills in the HID interface class GUID used for enumeration;
			// WinClassGuid is passed as an empty GUID.
			HidD_GetHidGuid(ref HidGuid);
			System.Collections.Generic.List<ExternDevice.HIDD_VIDPID> myDeviceDetected = USBDev.GetDeviceVidPid(WinClassGuid, HidGuid);

			// Cleared before the scan so the flag reflects only the devices found now.
			int usbDevNum = 0;
			isUserDeviceWELNETIX = false;
			if (myDeviceDetected != null)
			{
				usbDevNum = myDeviceDetected.Count;
				foreach (ExternDevice.HIDD_VIDPID vp in myDeviceDetected)
				{
					// i is declared outside the loop so the check below can tell whether the loop
					// ended without a match.
					int i = 0;
					for (; i < UsbVIDPID.GetLength(0); i++)
					{
						if (vp.VendorID == UsbVIDPID[i, 0] && vp.ProductID == UsbVIDPID[i, 1])
						{
							vptmp = vp;
							UsbPidOld = vp.ProductID;
							UsbVidOld = vp.VendorID;
							// Cleared here, but a later device accepted by probing sets it again.
							// The last accepted device therefore decides both this flag and vptmp.
							isUserDeviceWELNETIX = false;
							break;
						}
					}
					if (i == UsbVIDPID.GetLength(0))
					{
						//JAT用户设备
						if (isUpdateRunning == true)
						{
							// During a batch only table devices count, so a device outside the
							// table cannot change vptmp or the count while updates run.
							usbDevNum--;
							//防止更新中出现未知设备
							continue;
						}
						//另开句柄识别设备，USBDev保持在已打开的设备上
						ExternDevice.USBDevice usbProbe = new ExternDevice.USBDevice();
						// The probe uses its own USBDevice so USBDev stays on the device it
						// already has open. A failed open or a non-zero answer rejects the device.
						if (usbProbe.OpenUSB(vp.DevicePath))
						{
							if (usbProbe.GetVIDPID_HidDeviceOfWELNETIX() == 0)
							{
								vptmp = vp;
								UsbPidOld = vp.ProductID;
								UsbVidOld = vp.VendorID;
								isUserDeviceWELNETIX = true;
							}
							else
							{
								usbDevNum--;
							}
						}
						else
						{
							usbDevNum--;
						}
						usbProbe.CloseUSB();
					}
				}
			}
			// With nothing accepted, the old IDs are reset to 0 so the display stops showing a
			// removed device.
			if (usbDevNum == 0)
			{
				UsbPidOld = 0;
				UsbVidOld = 0;
			}

			System.Console.WriteLine("USBDevNum = {0:d}", usbDevNum);
			return usbDevNum;
		}

		/// <summary>
		/// Acts only when exactly one device is accepted; with none or several it just clears
		/// UsbDeviceOpenFlag. After opening, the product ID picks the routine that reads the header
		/// and sets UsbDeviceOpenFlag: 0x30af goes to high speed and 0x30ad to full speed. A device
		/// accepted by probing gets the boot-mode request, and anything else fails.
		/// </summary>
		void UsbDeviceOpen()
		{
			int usbDevNum = UsbDeviceRefresh();
			if (usbDevNum == 1)
			{

				// In batch mode the display is replaced by the counter summary. ProgressUpdateExit
				// later relies on the text starting with a summary of exactly this length.
				if (isUpdateRunning == true)
				{

					if (bStateCheckBoxSNEn == true && bStateCheckBoxCodeEn == true)
						TextBox_Display.Text = (String.Format(MsgResourceGet("upgradeInfo1", "软件和序列号升级\n成功数量：软件{0:d5}\t序列号{1:d5}\n失败数量：软件{2:d5}\t序列号{3:d5}") + "\n", countOK, countOKSN, countError, countErrorSN));
					else if (bStateCheckBoxSNEn == true)
						TextBox_Display.Text = (String.Format(MsgResourceGet("upgradeInfo2", "序列号升级\n成功数量：{0:d5}\n失败数量：{1:d5}") + "\n", countOKSN, countErrorSN));
					else if (bStateCheckBoxCodeEn == true)
						TextBox_Display.Text = (String.Format(MsgResourceGet("upgradeInfo3", "软件升级\n成功数量：{0:d5}\n失败数量：{1:d5}") + "\n", countOK, countError));
				}
				if (USBDev.OpenUSB(vptmp.DevicePath) == false)
				{
					UsbDeviceOpenFlag = false;
					TextBox_Display.Text += (MsgResourceGet("tip2", "无法打开设备") + "\n");
					TextBox_Display.ScrollToEnd();
					return;
				}
				//判断设备类型
				if (vptmp.ProductID == 0x30af)
				{
					// WriteFilePackSize affects only the reset command; the update routines set
					// their own transfer sizes.
					WriteFilePackSize = 1024;
					DeviceOpenA0HighSpeed();
					return;
				}
				else if (vptmp.ProductID == 0x30ad)
				{
					WriteFilePackSize = 64;
					DeviceOpenA0FullSpeed();
					return;
				}
				else if (isUserDeviceWELNETIX == true && enterBootModeFlag == false)
				{
					// DeviceOpenEnterBootMode calls back into UsbDeviceOpen with enterBootModeFlag
					// set, so this branch runs once per request.
					WriteFilePackSize = 64;
					DeviceOpenEnterBootMode();
					return;
				}
				else
				{
					UsbDeviceOpenFlag = false;
					TextBox_Display.Text += (MsgResourceGet("tip2", "无法打开设备") + "\n");
					TextBox_Display.ScrollToEnd();
				}
			}
			else
			{
				System.Console.WriteLine("UsbDeviceRefresh is {0:}", usbDevNum);
				// Several accepted devices also end here, so batch updates need exactly one device
				// attached.
				UsbDeviceOpenFlag = false;

			}
		}

		/// <summary>
		/// Acts only in batch mode and only once per arming of curUpdateEnable. After a successful
		/// open it advances the serial by one when serial writing is on, then calls UpdateCode. The
		/// device programmed at Start thus gets the starting serial and each later insertion the
		/// next one. Dispatcher.Invoke at Send priority holds the watcher thread until the whole
		/// update has finished.
		/// </summary>
		void USBInsertEventHandler(object sender, EventArrivedEventArgs e)
		{
			Dispatcher.Invoke(DispatcherPriority.Send, (ThreadStart)delegate()
			{
				if (isUpdateRunning == true)
				{
					if (curUpdateEnable == true)
					{
						// Cleared before opening, so another insert event before the next removal
						// is ignored even if this open fails.
						curUpdateEnable = false;
						UsbDeviceOpen();
						System.Console.WriteLine(@"UsbDeviceOpenFlag = {0:d}", UsbDeviceOpenFlag);
						if (UsbDeviceOpenFlag == true)
						{
							System.Console.WriteLine("[Insert]" + System.DateTime.Now.ToString("ss\\:fff") + "...1..." + String.Format("{0:d}", curUpdateEnable));
							//更新序列号
							if (bStateCheckBoxSNEn == true)
							{
								// Writing the incremented value back through u64SNNew rebuilds iSN
								// and the text box from the new number.
								u64SN++;
								u64SNNew = u64SN;
							}
							UpdateCode();
							System.Console.WriteLine("[Insert]" + System.DateTime.Now.ToString("ss\\:fff") + "...2..." + String.Format("{0:d}", curUpdateEnable));
						}
					}
				}
			});
		}

		/// <summary>
		/// Acts only when no accepted device remains, so removing a device that is not counted
		/// leaves the batch state alone. It then marks the device closed, sets threadEnd and arms
		/// curUpdateEnable for the next insertion. In batch mode it also rewrites the display with
		/// the counter summary.
		/// </summary>
		void USBRemoveEventHandler(object sender, EventArrivedEventArgs e)
		{
			Dispatcher.Invoke(DispatcherPriority.Send, (ThreadStart)delegate()
			{
				if (UsbDeviceRefresh() == 0)
				{
					threadEnd = true;
					UsbDeviceOpenFlag = false;
					curUpdateEnable = true;

					ButtonReset.IsEnabled = false;
					if (isUpdateRunning == true)
					{

						if (bStateCheckBoxSNEn == true && bStateCheckBoxCodeEn == true)
							TextBox_Display.Text = (String.Format(MsgResourceGet("upgradeInfo1", "软件和序列号升级\n成功数量：软件{0:d5}\t序列号{1:d5}\n失败数量：软件{2:d5}\t序列号{3:d5}") + "\n", countOK, countOKSN, countError, countErrorSN));
						else if (bStateCheckBoxSNEn == true)
							TextBox_Display.Text = (String.Format(MsgResourceGet("upgradeInfo2", "序列号升级\n成功数量：{0:d5}\n失败数量：{1:d5}") + "\n", countOKSN, countErrorSN));
						else if (bStateCheckBoxCodeEn == true)
							TextBox_Display.Text = (String.Format(MsgResourceGet("upgradeInfo3", "软件升级\n成功数量：{0:d5}\n失败数量：{1:d5}") + "\n", countOK, countError));
					}
				}
			});
		}
		/// <summary>
		/// Exit path used whenever ReadUSB returns 0 after a write; passing -1 suppresses the hex
		/// value.
		/// </summary>
		void ProgressSendError()
		{
			ProgressUpdateExit(MsgResourceGet("exitTip1", "设备更通信异常\n更新中断"), -1);
		}

		/// <summary>
		/// Common exit for every worker path. It appends the message plus the hex value unless
		/// errData is -1, refreshes the summary in batch mode, and queues a display refresh.
		/// threadEnd is set last, after tbString holds the final text.
		/// </summary>
		private void ProgressUpdateExit(String strDisp, int errData)
		{
			string strData = null;
			// For example, errData 0x30004 appends "\t0x00030004".
			if (errData != -1)
				strData = String.Format("\t0x{0:X8}", errData);
			tbString = tbString + "\n" + strDisp + strData + "\n";

			//处理进度界面非当前更新项复位
			if (isUpdateRunning == true)
			{
				// Replaces the leading summary with the current counts, assuming it has the same
				// length as the one UsbDeviceOpen or the remove handler wrote. The {0:d5} formats
				// keep that length fixed while every count stays below 100000.
				if (bStateCheckBoxSNEn == false)
				{
					string s1 = String.Format(MsgResourceGet("upgradeInfo3", "软件升级\n成功数量：{0:d5}\n失败数量：{1:d5}") + "\n", countOK, countError);
					tbString = s1 + tbString.Substring(s1.Length);
				}
				else if (bStateCheckBoxCodeEn == false)
				{
					string s2 = String.Format(MsgResourceGet("upgradeInfo2", "序列号升级\n成功数量：{0:d5}\n失败数量：{1:d5}") + "\n", countOKSN, countErrorSN);
					tbString = s2 + tbString.Substring(s2.Length);
				}
				else
				{
					string s3 = String.Format(MsgResourceGet("upgradeInfo1", "软件和序列号升级\n成功数量：软件{0:d5}\t序列号{1:d5}\n失败数量：软件{2:d5}\t序列号{3:d5}") + "\n", countOK, countOKSN, countError, countErrorSN);
					tbString = s3 + tbString.Substring(s3.Length);
				}

			}
			TextBox_Display.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(ProgressTextUpdate));
			threadEnd = true;
		}

		/// <summary>
		/// Removes the last 7 characters, the exact width of a "{0:000.00}%" value such as
		/// "025.00%", and appends the new percentage, so tbString must end with a percentage
		/// written by the caller. Callers pass progressCurCount++, so the shown value is the count
		/// before the step. With a total of 4 and five steps, ProgressSNUpdate shows 0, 25, 50, 75
		/// and 100 percent.
		/// </summary>
		void ProgressStringUpdate(float progressCurCount, float progressCount)
		{
			string s1 = tbString.Substring(0, tbString.Length - 7);
			tbString = s1 + String.Format("{0:000.00}%", progressCurCount * 100 / progressCount);
			TextBox_Display.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(ProgressTextUpdate));
		}
		/// <summary>
		/// Runs on the UI thread through BeginInvoke at SystemIdle priority, so several queued
		/// calls each show the latest tbString.
		/// </summary>
		void ProgressTextUpdate()
		{
			TextBox_Display.Text = tbString;
			TextBox_Display.ScrollToEnd();
		}

		/// <summary>
		/// Writes iSN to SNAddress over 1024-byte reports. It erases 256 bytes, sends bytes 4-29
		/// and programs them at SNAddress + 4, then sends bytes 0-3 and programs them at SNAddress.
		/// Each write is followed by a read whose bytes 1-3 must match the expected echo. Any
		/// failure leaves through ProgressUpdateExit with countErrorSN still raised.
		/// </summary>
		void ProgressSNUpdate()
		{
			countErrorSN++;

			tbString += MsgResourceGet("tbString1", "序列号升级中...");
			TextBox_Display.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(ProgressTextUpdate));

			// Restores the 1024-byte data report ID in case a full-speed routine switched it to
			// 0x51.
			HidOutData[0] = 0x52;

			float progressCount = 4;//擦除命令 + 编程数据 + 编程命令 + 读校验
			float progressCurCount = 0;

			tbString += String.Format("{0:000.00}%", progressCurCount * 100 / progressCount);
			TextBox_Display.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(ProgressTextUpdate));

			// The address goes out as three little-endian bytes: 0x30000 gives 0x00, 0x00, 0x03,
			// and bits above 23 are dropped.
			int totalAddress = (int)SNAddress;
			int totalLen = 256;
			//0.擦除命令
			HidOutCmd[1] = 0x08;
			HidOutCmd[2] = 0x03;

			HidOutCmd[3] = (byte)(totalAddress >> 0);
			HidOutCmd[4] = (byte)(totalAddress >> 8);
			HidOutCmd[5] = (byte)(totalAddress >> 16);
			HidOutCmd[6] = (byte)(totalLen >> 0);
			HidOutCmd[7] = (byte)(totalLen >> 8);
			HidOutCmd[8] = (byte)(totalLen >> 16);
			// Erase parameter is 0 here; the code update uses 0x02 and 0x03.
			HidOutCmd[9] = 0;

			USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);
			Thread.Sleep(USBCOMMANDSLEEP);
			if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
			{

				// Erase is acknowledged with 0x02, 0x03, 0; data packets with 0x02, 0, 0; and
				// program commands with 0x02, 0x04, 0.
				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x03 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip2", "序列号擦除失败！"), totalAddress);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}
			// Pause between the erase acknowledgement and the first data packet.
			System.Threading.Thread.Sleep(30);
			//1.序列号数据
			int offset = 0;
			// 30 - 4 = 26 bytes from iSN[4], the last 13 two-byte characters. The two header bytes
			// and the first character follow in the second pass.
			totalLen = iSN.Length - 4;
			int sendLen = iSN.Length - 4;
			HidOutData[1] = (byte)(sendLen & 0xFF);
			HidOutData[2] = (byte)((sendLen >> 8) & 0xFF);
			HidOutData[3] = (byte)(offset >> 0);
			HidOutData[4] = (byte)(offset >> 8);
			// Copied at payload byte 5 with block offset 0, then programmed at SNAddress + 4, so
			// the bytes land at the same positions they hold in iSN.
			Buffer.BlockCopy(iSN, 4, HidOutData, 5, sendLen);
			USBDev.WriteUSB(HidOutData, 1024, USBCOMMANDTIMEOUT);



			if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
			{
				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0 &&
					HidIn[3] == 0
				)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip3", "序列号数据发送失败！"), 0);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}

			//2.编程命令
			totalAddress = totalAddress + 4;
			// Program command for the 26 bytes just sent, at the address advanced by 4.
			HidOutCmd[1] = 0x07;
			HidOutCmd[2] = 0x04;
			HidOutCmd[3] = (byte)(totalAddress >> 0);
			HidOutCmd[4] = (byte)(totalAddress >> 8);
			HidOutCmd[5] = (byte)(totalAddress >> 16);
			HidOutCmd[6] = (byte)(totalLen >> 0);
			HidOutCmd[7] = (byte)(totalLen >> 8);
			HidOutCmd[8] = (byte)(totalLen >> 16);

			USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);

			Thread.Sleep(USBCOMMANDSLEEP);
			if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
			{

				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x04 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip4", "序列号烧写失败！"), totalAddress);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}


			//序列号反过来发一份

			//1.序列号数据
			offset = 0;
			// Second pass: iSN[0..3] are sent and programmed at SNAddress only after the rest of
			// the block is already in flash.
			totalLen = 0x04;
			sendLen = 0x04;
			HidOutData[1] = (byte)(sendLen & 0xFF);
			HidOutData[2] = (byte)((sendLen >> 8) & 0xFF);
			HidOutData[3] = (byte)(offset >> 0);
			HidOutData[4] = (byte)(offset >> 8);
			Buffer.BlockCopy(iSN, 0, HidOutData, 5, 4);
			USBDev.WriteUSB(HidOutData, 1024, USBCOMMANDTIMEOUT);



			if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
			{
				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0 &&
					HidIn[3] == 0
				)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip3", "序列号数据发送失败！"), 0);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}

			//2.编程命令
			totalAddress = totalAddress - 0x04;
			// The address is back at SNAddress, and the length is the 4 bytes just sent.
			HidOutCmd[1] = 0x07;
			HidOutCmd[2] = 0x04;
			HidOutCmd[3] = (byte)(totalAddress >> 0);
			HidOutCmd[4] = (byte)(totalAddress >> 8);
			HidOutCmd[5] = (byte)(totalAddress >> 16);
			HidOutCmd[6] = (byte)(totalLen >> 0);
			HidOutCmd[7] = (byte)(totalLen >> 8);
			HidOutCmd[8] = (byte)(totalLen >> 16);

			USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);

			Thread.Sleep(USBCOMMANDSLEEP);
			if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
			{

				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x04 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip4", "序列号烧写失败！"), totalAddress);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}
			// Moves this run from the error count to the OK count.
			countOKSN++;
			countErrorSN--;
			ProgressUpdateExit(MsgResourceGet("exitTip5", "序列号更新完成"), -1);
		}

		/// <summary>
		/// Same sequence as ProgressSNUpdate, but with report ID 0x51 and 64-byte writes and reads.
		/// The 26-byte packet plus its 5 header bytes fits in 64.
		/// </summary>
		void ProgressSNUpdateFullSpeed()
		{
			countErrorSN++;
			tbString += MsgResourceGet("tbString1", "序列号升级中...");
			TextBox_Display.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(ProgressTextUpdate));
			// Transfer length for every report in this routine.
			int writeFilePackLen = 64;
			HidOutData[0] = 0x51;

			float progressCount = 4;//擦除命令 + 编程数据 + 编程命令 + 读校验
			float progressCurCount = 0;

			tbString += String.Format("{0:000.00}%", progressCurCount * 100 / progressCount);
			TextBox_Display.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(ProgressTextUpdate));

			int totalAddress = (int)SNAddress;
			int totalLen = 256;
			//0.擦除命令
			HidOutCmd[1] = 0x08;
			HidOutCmd[2] = 0x03;

			HidOutCmd[3] = (byte)(totalAddress >> 0);
			HidOutCmd[4] = (byte)(totalAddress >> 8);
			HidOutCmd[5] = (byte)(totalAddress >> 16);
			HidOutCmd[6] = (byte)(totalLen >> 0);
			HidOutCmd[7] = (byte)(totalLen >> 8);
			HidOutCmd[8] = (byte)(totalLen >> 16);
			HidOutCmd[9] = 0;

			USBDev.WriteUSB(HidOutCmd, writeFilePackLen, USBCOMMANDTIMEOUT);
			Thread.Sleep(USBCOMMANDSLEEP);
			if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
			{

				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x03 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip2", "序列号擦除失败！"), totalAddress);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}
			System.Threading.Thread.Sleep(30);
			//1.序列号数据
			int offset = 0;
			totalLen = iSN.Length - 4;
			int sendLen = iSN.Length - 4;
			HidOutData[1] = (byte)(sendLen & 0xFF);
			HidOutData[2] = (byte)((sendLen >> 8) & 0xFF);
			HidOutData[3] = (byte)(offset >> 0);
			HidOutData[4] = (byte)(offset >> 8);
			Buffer.BlockCopy(iSN, 4, HidOutData, 5, sendLen);
			USBDev.WriteUSB(HidOutData, writeFilePackLen, USBCOMMANDTIMEOUT);



			if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
			{
				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0 &&
					HidIn[3] == 0
				)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip3", "序列号数据发送失败！"), 0);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}

			//2.编程命令
			totalAddress = totalAddress + 4;
			HidOutCmd[1] = 0x07;
			HidOutCmd[2] = 0x04;
			HidOutCmd[3] = (byte)(totalAddress >> 0);
			HidOutCmd[4] = (byte)(totalAddress >> 8);
			HidOutCmd[5] = (byte)(totalAddress >> 16);
			HidOutCmd[6] = (byte)(totalLen >> 0);
			HidOutCmd[7] = (byte)(totalLen >> 8);
			HidOutCmd[8] = (byte)(totalLen >> 16);

			USBDev.WriteUSB(HidOutCmd, writeFilePackLen, USBCOMMANDTIMEOUT);

			Thread.Sleep(USBCOMMANDSLEEP);
			if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
			{

				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x04 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip4", "序列号烧写失败！"), totalAddress);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}


			//序列号反过来发一份

			//1.序列号数据
			offset = 0;
			totalLen = 0x04;
			sendLen = 0x04;
			HidOutData[1] = (byte)(sendLen & 0xFF);
			HidOutData[2] = (byte)((sendLen >> 8) & 0xFF);
			HidOutData[3] = (byte)(offset >> 0);
			HidOutData[4] = (byte)(offset >> 8);
			Buffer.BlockCopy(iSN, 0, HidOutData, 5, 4);
			USBDev.WriteUSB(HidOutData, writeFilePackLen, USBCOMMANDTIMEOUT);



			if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
			{
				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0 &&
					HidIn[3] == 0
				)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip3", "序列号数据发送失败！"), 0);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}

			//2.编程命令
			totalAddress = totalAddress - 0x04;
			HidOutCmd[1] = 0x07;
			HidOutCmd[2] = 0x04;
			HidOutCmd[3] = (byte)(totalAddress >> 0);
			HidOutCmd[4] = (byte)(totalAddress >> 8);
			HidOutCmd[5] = (byte)(totalAddress >> 16);
			HidOutCmd[6] = (byte)(totalLen >> 0);
			HidOutCmd[7] = (byte)(totalLen >> 8);
			HidOutCmd[8] = (byte)(totalLen >> 16);

			USBDev.WriteUSB(HidOutCmd, writeFilePackLen, USBCOMMANDTIMEOUT);

			Thread.Sleep(USBCOMMANDSLEEP);
			if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
			{

				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x04 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip4", "序列号烧写失败！"), totalAddress);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}
			countOKSN++;
			countErrorSN--;
			ProgressUpdateExit(MsgResourceGet("exitTip5", "序列号更新完成"), -1);
		}

		/// <summary>
		/// Programs LoadData at flash address 0x8000 with 1024-byte reports. It sends the start
		/// command and the erases, then data packets of up to 1019 bytes, with each 64 KB block
		/// closed by a program command. It then sends the header to 0x4004 and the finish command
		/// carrying the header checksum. The counts below predict how many progress calls happen.
		/// </summary>
		void ProgressCodeUpdate()
		{
			countError++;
			tbString += MsgResourceGet("tbString2", "文件升级中...");
			TextBox_Display.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(ProgressTextUpdate));

			HidOutData[0] = 0x52;

			// For a 100096-byte LoadData: numBlock64k = 2, numParam64k = ceil(65536 / 1019) = 65
			// packets per full block, numParam64kLast = ceil(34560 / 1019) = 34, and numParamTotal
			// = 99. numProgram64k = ceil(100096 / 32768) / 2 + 1 = 3 erases: 32 KB at 0x8000, then
			// 64 KB at 0x10000 and at 0x20000. That reaches 0x30000, past the image end at 0x8000
			// + 100096.
			int numBlock64k = (LoadData.Length + 0x10000 - 1) / 0x10000;
			//每64k分块的上64k块字数
			int numParam64k = (0x10000 + 1019 - 1) / 1019;
			//有数据的64k最后的64k块字数
			int numParam64kLast = (LoadData.Length - (0x10000 * (numBlock64k - 1)) + 1019 - 1) / 1019;
			//总编程数据的字数
			int numParamTotal = numParam64k * (numBlock64k - 1) + numParam64kLast;

			//上64k的根据编程命令循环数
			int numProgram64k = (LoadData.Length  + 0x8000 - 1)/ 0x8000 / 2 + 1;

			// One program command follows each 64 KB block, so their count equals numBlock64k.
			int numRead64k = numBlock64k;

			int numErase = 1;
			int numUserCodeInfo = 1;
			int numStartUp = 1;
			int numFinish = 1;
			// The total is one less than the number of progress calls (start, erases, data
			// packets, program commands, header data, header program, finish), so the last call
			// shows 100%. The example above gives 107.
			float progressCount = numErase + numParamTotal + numProgram64k + numRead64k + numUserCodeInfo + numStartUp + numFinish - 1;
			//擦除命令 + 编程数据 + 编程命令 + 读校验 + 用户代码信息 + 启动更新 + 完成更新
			float progressCurCount = 0;
			tbString += String.Format("{0:000.00}%", progressCurCount * 100 / progressCount);
			TextBox_Display.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(ProgressTextUpdate));

			// Read position in LoadData across all blocks; offset, by contrast, restarts at 0 in
			// each block.
			int curWritePoint = 0;

			//0.更新启动命令
			HidOutCmd[1] = 0x01;
			// Start command; bytes 3-9 still hold whatever the previous command left there.
			HidOutCmd[2] = 0x01;

			USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);
			if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
			{
				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x01 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip6", "设备启动更新失败！"), -1);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}

			// The first erase covers the 32 KB from 0x8000 to 0x10000, so the later 64 KB erases
			// start on a 64 KB boundary.
			int totalAddress = 0x008000;
			int totalLen = 0x008000;
			//1.擦除命令
			HidOutCmd[1] = 0x08;
			HidOutCmd[2] = 0x03;

			HidOutCmd[3] = (byte)(totalAddress >> 0);
			HidOutCmd[4] = (byte)(totalAddress >> 8);
			HidOutCmd[5] = (byte)(totalAddress >> 16);
			HidOutCmd[6] = (byte)(totalLen >> 0);
			HidOutCmd[7] = (byte)(totalLen >> 8);
			HidOutCmd[8] = (byte)(totalLen >> 16);
			// Erase parameter is 0x02 for the first 32 KB erase and 0x03 for the 64 KB ones.
			HidOutCmd[9] = 0x02;

			USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);
			Thread.Sleep(USBCOMMANDSLEEP);
			if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
			{

				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x03 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
					numProgram64k--;
					// Each acknowledged erase advances the address by the erased length and takes
					// one erase off numProgram64k.
					totalAddress += totalLen;
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip7", "更新擦除失败！"), totalAddress);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}
			// Stays 0x10000 through the data loop below, so each full block's program command asks
			// for 64 KB.
			totalLen = 0x010000;//64kB
			while (numProgram64k > 0)
			{
				//1.擦除命令
				HidOutCmd[1] = 0x08;
				HidOutCmd[2] = 0x03;

				HidOutCmd[3] = (byte)(totalAddress >> 0);
				HidOutCmd[4] = (byte)(totalAddress >> 8);
				HidOutCmd[5] = (byte)(totalAddress >> 16);
				HidOutCmd[6] = (byte)(totalLen >> 0);
				HidOutCmd[7] = (byte)(totalLen >> 8);
				HidOutCmd[8] = (byte)(totalLen >> 16);
				HidOutCmd[9] = 0x03;

				USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);
				Thread.Sleep(USBCOMMANDSLEEP);
				if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
				{

					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0x03 &&
						HidIn[3] == 0
						)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						numProgram64k--;
						totalAddress += totalLen;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip7", "更新擦除失败！"), totalAddress);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}
			}
			// Pause between the last erase and the first data packet.
			System.Threading.Thread.Sleep(30);

			//3.编程数据
			int offset = 0;
			// Programming restarts at the code base; totalAddress now tracks the start of the
			// current 64 KB block.
			totalAddress = 0x008000;
			// Handles full blocks only. The last block, full or partial, is handled after the loop
			// because its last packet is sized from the bytes left.
			while (numBlock64k > 1)
			{
				offset = 0;
				int tempLen = 1019;
				//设备与PC机每流次传送有效数据位1019，总长度1024
				HidOutData[1] = (byte)(tempLen & 0xFF);
				HidOutData[2] = (byte)((tempLen >> 8) & 0xFF);
				// Sends numParam64k - 1 full packets, then a shorter one: 64 × 1019 = 65216 bytes,
				// leaving 65536 - 65216 = 320 bytes.
				for (int i = 0; i < (numParam64k - 1); i++)
				{
					HidOutData[3] = (byte)(offset >> 0);
					HidOutData[4] = (byte)(offset >> 8);
					Buffer.BlockCopy(LoadData, curWritePoint, HidOutData, 5, tempLen);
					USBDev.WriteUSB(HidOutData, 1024, USBCOMMANDTIMEOUT);

					if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
					{
						if (
							HidIn[1] == 0x02 &&
							HidIn[2] == 0 &&
							HidIn[3] == 0
						)
						{
							ProgressStringUpdate(progressCurCount++, progressCount);
							// offset is the position within the block and stays below 65536, so
							// two bytes hold it; curWritePoint advances through the whole image.
							offset += tempLen;
							curWritePoint += tempLen;
						}
						else
						{
							ProgressUpdateExit(MsgResourceGet("exitTip8", "更新数据发送失败！"), curWritePoint);
							return;
						}
					}
					else
					{
						ProgressSendError();
						return;
					}
				}

				tempLen = 0x10000 - (numParam64k - 1) * tempLen;		//64k最后一包数据有效长度
				HidOutData[1] = (byte)(tempLen & 0xFF);
				HidOutData[2] = (byte)((tempLen >> 8) & 0xFF);

				HidOutData[3] = (byte)(offset >> 0);
				HidOutData[4] = (byte)(offset >> 8);
				Buffer.BlockCopy(LoadData, curWritePoint, HidOutData, 5, tempLen);
				USBDev.WriteUSB(HidOutData, 1024, USBCOMMANDTIMEOUT);

				if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
				{
					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0 &&
						HidIn[3] == 0
					)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						offset += tempLen;
						curWritePoint += tempLen;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip8", "更新数据发送失败！"), curWritePoint);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}

				//4.编程命令
				HidOutCmd[1] = 0x07;
				HidOutCmd[2] = 0x04;
				// Programs the 64 KB just sent at totalAddress; the acknowledgement moves to the
				// next block.
				HidOutCmd[3] = (byte)(totalAddress >> 0);
				HidOutCmd[4] = (byte)(totalAddress >> 8);
				HidOutCmd[5] = (byte)(totalAddress >> 16);
				HidOutCmd[6] = (byte)(totalLen >> 0);
				HidOutCmd[7] = (byte)(totalLen >> 8);
				HidOutCmd[8] = (byte)(totalLen >> 16);

				USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);

				Thread.Sleep(USBCOMMANDSLEEP);
				if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
				{

					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0x04 &&
						HidIn[3] == 0
						)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						totalAddress += totalLen;
						numBlock64k--;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip9", "更新烧写失败！"), totalAddress);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}
			}
			// Handles the final block. When LoadData is an exact multiple of 64 KB, this is a full
			// block sent the same way: 64 packets of 1019 bytes and one of 320.
			if (numBlock64k != 0)
			{
				offset = 0;
				// Bytes left to send; this is also the length given to the final program command.
				totalLen = LoadData.Length - curWritePoint;
				int tempLen = 1019;
				//设备与PC机每流次传送有效数据位1019，总长度1024
				if (totalLen > tempLen)
				{
					HidOutData[1] = (byte)(tempLen & 0xFF);
					HidOutData[2] = (byte)((tempLen >> 8) & 0xFF);
					// With more than one packet left, numParam64kLast - 1 full packets go first:
					// 34560 bytes give 33 × 1019 = 33627, leaving 933 for the last packet.
					for (int i = 0; i < (numParam64kLast - 1); i++)
					{
						HidOutData[3] = (byte)(offset >> 0);
						HidOutData[4] = (byte)(offset >> 8);
						Buffer.BlockCopy(LoadData, curWritePoint, HidOutData, 5, tempLen);
						USBDev.WriteUSB(HidOutData, 1024, USBCOMMANDTIMEOUT);

						if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
						{
							if (
								HidIn[1] == 0x02 &&
								HidIn[2] == 0 &&
								HidIn[3] == 0
							)
							{
								ProgressStringUpdate(progressCurCount++, progressCount);
								offset += tempLen;
								curWritePoint += tempLen;
							}
							else
							{
								ProgressUpdateExit(MsgResourceGet("exitTip8", "更新数据发送失败！"), curWritePoint);
								return;
							}
						}
						else
						{
							ProgressSendError();
							return;
						}
					}
				}
				// What remains, at most one packet's worth.
				tempLen = LoadData.Length - curWritePoint;		//64k最后一包数据有效长度
				HidOutData[1] = (byte)(tempLen & 0xFF);
				HidOutData[2] = (byte)((tempLen >> 8) & 0xFF);

				HidOutData[3] = (byte)(offset >> 0);
				HidOutData[4] = (byte)(offset >> 8);
				Buffer.BlockCopy(LoadData, curWritePoint, HidOutData, 5, tempLen);
				USBDev.WriteUSB(HidOutData, 1024, USBCOMMANDTIMEOUT);

				if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
				{
					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0 &&
						HidIn[3] == 0
					)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						offset += tempLen;
						curWritePoint += tempLen;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip8", "更新数据发送失败！"), curWritePoint);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}

				//4.编程命令
				HidOutCmd[1] = 0x07;
				HidOutCmd[2] = 0x04;
				HidOutCmd[3] = (byte)(totalAddress >> 0);
				HidOutCmd[4] = (byte)(totalAddress >> 8);
				HidOutCmd[5] = (byte)(totalAddress >> 16);
				HidOutCmd[6] = (byte)(totalLen >> 0);
				HidOutCmd[7] = (byte)(totalLen >> 8);
				HidOutCmd[8] = (byte)(totalLen >> 16);

				USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);

				Thread.Sleep(USBCOMMANDSLEEP);
				if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
				{

					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0x04 &&
						HidIn[3] == 0
						)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						totalAddress += totalLen;
						numBlock64k--;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip9", "更新烧写失败！"), totalAddress);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}
			}
			//3.2编程数据用户信息
			if (numUserCodeInfo != 0)
			{
				curWritePoint = 0;
				offset = 0;
				// The info text is capped at 224 bytes so the header and text fit in 256 bytes.
				int codeInfoLen = infoData.Length > 224 ? 224 : infoData.Length;
				System.Buffer.BlockCopy(infoData, 0, UserCodeInfoNew, 32, codeInfoLen);
				// Writes the text length into bytes 30-31, which the checksum below covers.
				UserCodeInfoNew[30] = (byte)(codeInfoLen);
				UserCodeInfoNew[31] = (byte)(codeInfoLen >> 8);
				uint checkSum = 0;
				// The checksum covers bytes 4-31 (fields and text length) but not the text. If
				// those 28 bytes sum to 0x0A3C, bytes 0-3 become 3C 0A 00 00.
				for (int i = 4; i < 32; i++)
				{
					checkSum += UserCodeInfoNew[i];
				}

				UserCodeInfoNew[0] = (byte)(checkSum >> 0);
				UserCodeInfoNew[1] = (byte)(checkSum >> 8);
				UserCodeInfoNew[2] = (byte)(checkSum >> 16);
				UserCodeInfoNew[3] = (byte)(checkSum >> 24);
				// The payload starts at header byte 4, so it is 28 field bytes plus the text: at
				// most 252 bytes, which fits one packet here.
				codeInfoLen = codeInfoLen + 28;

				HidOutData[1] = (byte)(codeInfoLen & 0xFF);
				HidOutData[2] = (byte)((codeInfoLen >> 8) & 0xFF);
				HidOutData[3] = (byte)(offset >> 0);
				HidOutData[4] = (byte)(offset >> 8);
				Buffer.BlockCopy(UserCodeInfoNew, 4, HidOutData, 5, codeInfoLen);
				USBDev.WriteUSB(HidOutData, 1024, USBCOMMANDTIMEOUT);

				if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
				{
					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0 &&
						HidIn[3] == 0
					)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						offset += codeInfoLen;
						curWritePoint += codeInfoLen;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip8", "更新数据发送失败！"), curWritePoint);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}

				//4.编程命令
				totalLen = codeInfoLen;
				// Header bytes from 4 onward go to flash address 0x4004. The four checksum bytes
				// are not part of this data; they travel in the finish command below.
				totalAddress = 0x4004;
				HidOutCmd[1] = 0x07;
				HidOutCmd[2] = 0x04;
				HidOutCmd[3] = (byte)(totalAddress >> 0);
				HidOutCmd[4] = (byte)(totalAddress >> 8);
				HidOutCmd[5] = (byte)(totalAddress >> 16);
				HidOutCmd[6] = (byte)(totalLen >> 0);
				HidOutCmd[7] = (byte)(totalLen >> 8);
				HidOutCmd[8] = (byte)(totalLen >> 16);

				USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);

				Thread.Sleep(USBCOMMANDSLEEP);
				if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
				{

					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0x04 &&
						HidIn[3] == 0
						)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						numBlock64k--;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip9", "更新烧写失败！"), totalAddress);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}
			}


			//5.更新启动  HidIn[8],Total memory length
			totalLen = LoadData.Length;
			HidOutCmd[1] = 0x05;
			HidOutCmd[2] = 0x02;
			// Finish command carrying the header checksum from UserCodeInfoNew bytes 0-3.
			HidOutCmd[3] = UserCodeInfoNew[0];
			HidOutCmd[4] = UserCodeInfoNew[1];
			HidOutCmd[5] = UserCodeInfoNew[2];
			HidOutCmd[6] = UserCodeInfoNew[3];

			USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);
			Thread.Sleep(USBCOMMANDSLEEP);
			if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) != 0)
			{
				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x02 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);

				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip11", "更新完成失败！"), -1);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}
			// Only a run that reaches this point moves from error to OK.
			countOK++;
			countError--;
			ProgressUpdateExit(MsgResourceGet("exitTip10", "更新完成"), -1);
			System.Console.WriteLine("更新完成，{0:d}", countOK);
		}

		/// <summary>
		/// Same sequence as ProgressCodeUpdate but with 64-byte reports, report ID 0x51 and 59-byte
		/// payloads. The header goes out in chunks, with 100 ms pauses before the header program
		/// command and before the finish command.
		/// </summary>
		void ProgressCodeUpdateFullSpeed()
		{
			countError++;
			tbString += MsgResourceGet("tbString2", "文件升级中...");
			TextBox_Display.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(ProgressTextUpdate));
			int writeFilePackLen = 64;
			HidOutData[0] = 0x51;

			// With 59-byte payloads, numParam64k = (65536 + 58) / 59 = 1111, which is ceil(65536 /
			// 59). A full block sends 1110 packets of 59 bytes (65490 bytes) and one of 46.
			int numBlock64k = (LoadData.Length + 0x10000 - 1) / 0x10000;
			//每64k分块的上64k块字数
			int numParam64k = (0x10000 + (writeFilePackLen - 6)) / (writeFilePackLen - 5);
			//有数据的64k最后的64k块字数
			int numParam64kLast = (LoadData.Length - (0x10000 * (numBlock64k - 1)) + (writeFilePackLen - 6)) / (writeFilePackLen - 5);
			//总编程数据的字数
			int numParamTotal = numParam64k * (numBlock64k - 1) + numParam64kLast;

			//上64k的根据编程命令循环数
			int numProgram64k = (LoadData.Length + (0x8000 - 1)) / 0x8000 / 2 + 1;

			// As in the high-speed routine, one program command per block.
			int numRead64k = numBlock64k;

			int numErase = 1;
			int numUserCodeInfo = 1;
			int numStartUp = 1;
			int numFinish = 1;
			float progressCount = numErase + numParamTotal + numProgram64k + numRead64k + numUserCodeInfo + numStartUp + numFinish - 1;
			//擦除命令 + 编程数据 + 编程命令 + 读校验 + 用户代码信息 + 启动更新 + 完成更新
			float progressCurCount = 0;
			tbString += String.Format("{0:000.00}%", progressCurCount * 100 / progressCount);
			TextBox_Display.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(ProgressTextUpdate));

			int curWritePoint = 0;

			//0.更新启动命令
			HidOutCmd[1] = 0x01;
			HidOutCmd[2] = 0x01;

			USBDev.WriteUSB(HidOutCmd, writeFilePackLen, USBCOMMANDTIMEOUT);
			if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
			{
				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x01 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip6", "设备启动更新失败！"), -1);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}

			// Same erase layout as the high-speed routine: 32 KB first, then 64 KB steps.
			int totalAddress = 0x008000;
			int totalLen = 0x008000;
			//1.擦除命令
			HidOutCmd[1] = 0x08;
			HidOutCmd[2] = 0x03;

			HidOutCmd[3] = (byte)(totalAddress >> 0);
			HidOutCmd[4] = (byte)(totalAddress >> 8);
			HidOutCmd[5] = (byte)(totalAddress >> 16);
			HidOutCmd[6] = (byte)(totalLen >> 0);
			HidOutCmd[7] = (byte)(totalLen >> 8);
			HidOutCmd[8] = (byte)(totalLen >> 16);
			HidOutCmd[9] = 0x02;

			USBDev.WriteUSB(HidOutCmd, writeFilePackLen, USBCOMMANDTIMEOUT);
			Thread.Sleep(USBCOMMANDSLEEP);
			if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
			{

				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x03 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);
					numProgram64k--;
					totalAddress = totalAddress + totalLen;
				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip7", "更新擦除失败！"), totalAddress);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}
			totalLen = 0x010000;//64kB
			while (numProgram64k > 0)
			{
				//1.擦除命令
				HidOutCmd[1] = 0x08;
				HidOutCmd[2] = 0x03;

				HidOutCmd[3] = (byte)(totalAddress >> 0);
				HidOutCmd[4] = (byte)(totalAddress >> 8);
				HidOutCmd[5] = (byte)(totalAddress >> 16);
				HidOutCmd[6] = (byte)(totalLen >> 0);
				HidOutCmd[7] = (byte)(totalLen >> 8);
				HidOutCmd[8] = (byte)(totalLen >> 16);
				HidOutCmd[9] = 0x03;

				USBDev.WriteUSB(HidOutCmd, writeFilePackLen, USBCOMMANDTIMEOUT);
				Thread.Sleep(USBCOMMANDSLEEP);
				if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
				{

					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0x03 &&
						HidIn[3] == 0
						)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						numProgram64k--;
						totalAddress = totalAddress + totalLen;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip7", "更新擦除失败！"), totalAddress);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}
			}
			System.Threading.Thread.Sleep(30);

			//3.编程数据
			int offset = 0;
			totalAddress = 0x008000;
			while (numBlock64k > 1)
			{
				offset = 0;
				// A 64-byte report minus 5 header bytes leaves 59 payload bytes.
				int tempLen = writeFilePackLen - 5;
				HidOutData[1] = (byte)(tempLen & 0xFF);
				HidOutData[2] = (byte)((tempLen >> 8) & 0xFF);
				// Same block packing as the high-speed loop, with 59-byte packets.
				for (int i = 0; i < (numParam64k - 1); i++)
				{
					HidOutData[3] = (byte)(offset >> 0);
					HidOutData[4] = (byte)(offset >> 8);
					Buffer.BlockCopy(LoadData, curWritePoint, HidOutData, 5, tempLen);
					USBDev.WriteUSB(HidOutData, writeFilePackLen, USBCOMMANDTIMEOUT);

					if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
					{
						if (
							HidIn[1] == 0x02 &&
							HidIn[2] == 0 &&
							HidIn[3] == 0
						)
						{
							ProgressStringUpdate(progressCurCount++, progressCount);
							offset += tempLen;
							curWritePoint += tempLen;
						}
						else
						{
							ProgressUpdateExit(MsgResourceGet("exitTip8", "更新数据发送失败！"), curWritePoint);
							return;
						}
					}
					else
					{
						ProgressSendError();
						return;
					}
				}

				// For a full block: 65536 - 1110 × 59 = 46 bytes.
				tempLen = 0x10000 - (numParam64k - 1) * tempLen;		//64k最后一包数据有效长度
				HidOutData[1] = (byte)(tempLen & 0xFF);
				HidOutData[2] = (byte)((tempLen >> 8) & 0xFF);

				HidOutData[3] = (byte)(offset >> 0);
				HidOutData[4] = (byte)(offset >> 8);
				Buffer.BlockCopy(LoadData, curWritePoint, HidOutData, 5, tempLen);
				USBDev.WriteUSB(HidOutData, writeFilePackLen, USBCOMMANDTIMEOUT);

				if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
				{
					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0 &&
						HidIn[3] == 0
					)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						offset += tempLen;
						curWritePoint += tempLen;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip8", "更新数据发送失败！"), curWritePoint);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}

				//4.编程命令
				HidOutCmd[1] = 0x07;
				HidOutCmd[2] = 0x04;
				HidOutCmd[3] = (byte)(totalAddress >> 0);
				HidOutCmd[4] = (byte)(totalAddress >> 8);
				HidOutCmd[5] = (byte)(totalAddress >> 16);
				HidOutCmd[6] = (byte)(totalLen >> 0);
				HidOutCmd[7] = (byte)(totalLen >> 8);
				HidOutCmd[8] = (byte)(totalLen >> 16);

				USBDev.WriteUSB(HidOutCmd, writeFilePackLen, USBCOMMANDTIMEOUT);

				Thread.Sleep(USBCOMMANDSLEEP);
				if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
				{

					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0x04 &&
						HidIn[3] == 0
						)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						totalAddress += totalLen;
						numBlock64k--;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip9", "更新烧写失败！"), totalAddress);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}
			}
			if (numBlock64k != 0)
			{
				offset = 0;
				// Same remaining-bytes rule as the high-speed routine, with 59-byte packets.
				totalLen = LoadData.Length - curWritePoint;
				int tempLen = writeFilePackLen - 5;
				if (totalLen > tempLen)
				{
					HidOutData[1] = (byte)(tempLen & 0xFF);
					HidOutData[2] = (byte)((tempLen >> 8) & 0xFF);
					for (int i = 0; i < (numParam64kLast - 1); i++)
					{
						HidOutData[3] = (byte)(offset >> 0);
						HidOutData[4] = (byte)(offset >> 8);
						Buffer.BlockCopy(LoadData, curWritePoint, HidOutData, 5, tempLen);
						USBDev.WriteUSB(HidOutData, writeFilePackLen, USBCOMMANDTIMEOUT);

						if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
						{
							if (
								HidIn[1] == 0x02 &&
								HidIn[2] == 0 &&
								HidIn[3] == 0
							)
							{
								ProgressStringUpdate(progressCurCount++, progressCount);
								offset += tempLen;
								curWritePoint += tempLen;
							}
							else
							{
								ProgressUpdateExit(MsgResourceGet("exitTip8", "更新数据发送失败！"), curWritePoint);
								return;
							}
						}
						else
						{
							ProgressSendError();
							return;
						}
					}
				}
				tempLen = LoadData.Length - curWritePoint;		//64k最后一包数据有效长度
				HidOutData[1] = (byte)(tempLen & 0xFF);
				HidOutData[2] = (byte)((tempLen >> 8) & 0xFF);

				HidOutData[3] = (byte)(offset >> 0);
				HidOutData[4] = (byte)(offset >> 8);
				Buffer.BlockCopy(LoadData, curWritePoint, HidOutData, 5, tempLen);
				USBDev.WriteUSB(HidOutData, writeFilePackLen, USBCOMMANDTIMEOUT);

				if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
				{
					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0 &&
						HidIn[3] == 0
					)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						offset += tempLen;
						curWritePoint += tempLen;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip8", "更新数据发送失败！"), curWritePoint);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}

				//4.编程命令
				HidOutCmd[1] = 0x07;
				HidOutCmd[2] = 0x04;
				HidOutCmd[3] = (byte)(totalAddress >> 0);
				HidOutCmd[4] = (byte)(totalAddress >> 8);
				HidOutCmd[5] = (byte)(totalAddress >> 16);
				HidOutCmd[6] = (byte)(totalLen >> 0);
				HidOutCmd[7] = (byte)(totalLen >> 8);
				HidOutCmd[8] = (byte)(totalLen >> 16);

				USBDev.WriteUSB(HidOutCmd, writeFilePackLen, USBCOMMANDTIMEOUT);

				Thread.Sleep(USBCOMMANDSLEEP);
				if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
				{

					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0x04 &&
						HidIn[3] == 0
						)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						totalAddress += totalLen;
						numBlock64k--;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip9", "更新烧写失败！"), totalAddress);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}
			}
			//3.2编程数据用户信息
			if (numUserCodeInfo != 0)
			{
				curWritePoint = 0;
				offset = 0;
				int codeInfoLen = infoData.Length > 224 ? 224 : infoData.Length;
				System.Buffer.BlockCopy(infoData, 0, UserCodeInfoNew, 32, codeInfoLen);
				UserCodeInfoNew[30] = (byte)(codeInfoLen);
				UserCodeInfoNew[31] = (byte)(codeInfoLen >> 8);
				uint checkSum = 0;
				for (int i = 4; i < 32; i++)
				{
					checkSum += UserCodeInfoNew[i];
				}

				UserCodeInfoNew[0] = (byte)(checkSum >> 0);
				UserCodeInfoNew[1] = (byte)(checkSum >> 8);
				UserCodeInfoNew[2] = (byte)(checkSum >> 16);
				UserCodeInfoNew[3] = (byte)(checkSum >> 24);
				codeInfoLen = codeInfoLen + 28;

				// The 28 field bytes plus the text, up to 252 bytes, are split into 59-byte
				// chunks: 48 bytes go in one packet, 100 bytes in 59 + 41.
				int codeInfoLenLeft = codeInfoLen;
				int tempLen = writeFilePackLen - 5;

				int sendUsbLen = 4;
				while (codeInfoLenLeft > 0)
				{
					// The last chunk shrinks to what is left.
					if (codeInfoLenLeft <= tempLen)
					{
						tempLen = codeInfoLenLeft;
					}
					HidOutData[1] = (byte)(tempLen & 0xFF);
					HidOutData[2] = (byte)((tempLen >> 8) & 0xFF);
					HidOutData[3] = (byte)(offset >> 0);
					HidOutData[4] = (byte)(offset >> 8);
					// sendUsbLen starts at 4 so the checksum bytes are skipped, as in the
					// high-speed routine.
					Buffer.BlockCopy(UserCodeInfoNew, sendUsbLen, HidOutData, 5, tempLen);
					USBDev.WriteUSB(HidOutData, writeFilePackLen, USBCOMMANDTIMEOUT);
					if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
					{
						if (
							HidIn[1] == 0x02 &&
							HidIn[2] == 0 &&
							HidIn[3] == 0
						)
						{
							curWritePoint += tempLen;
							sendUsbLen += tempLen;
							offset += tempLen;
							codeInfoLenLeft -= tempLen;
						}
						else
						{
							ProgressUpdateExit(MsgResourceGet("exitTip8", "更新数据发送失败！"), curWritePoint);
							return;
						}
					}
					else
					{
						ProgressSendError();
						return;
					}
				}
				// The whole header transfer counts as one progress step, however many chunks it
				// took.
				ProgressStringUpdate(progressCurCount++, progressCount);
				// Pause between the last header chunk and its program command.
				Thread.Sleep(USBCOMMANDWAIT);
				//4.编程命令
				totalLen = codeInfoLen;
				totalAddress = 0x4004;
				HidOutCmd[1] = 0x07;
				HidOutCmd[2] = 0x04;
				HidOutCmd[3] = (byte)(totalAddress >> 0);
				HidOutCmd[4] = (byte)(totalAddress >> 8);
				HidOutCmd[5] = (byte)(totalAddress >> 16);
				HidOutCmd[6] = (byte)(totalLen >> 0);
				HidOutCmd[7] = (byte)(totalLen >> 8);
				HidOutCmd[8] = (byte)(totalLen >> 16);

				USBDev.WriteUSB(HidOutCmd, writeFilePackLen, USBCOMMANDTIMEOUT);

				Thread.Sleep(USBCOMMANDSLEEP);
				if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
				{

					if (
						HidIn[1] == 0x02 &&
						HidIn[2] == 0x04 &&
						HidIn[3] == 0
						)
					{
						ProgressStringUpdate(progressCurCount++, progressCount);
						numBlock64k--;
					}
					else
					{
						ProgressUpdateExit(MsgResourceGet("exitTip9", "更新烧写失败！"), totalAddress);
						return;
					}
				}
				else
				{
					ProgressSendError();
					return;
				}
			}

			// Pause before the finish command.
			Thread.Sleep(USBCOMMANDWAIT);
			//5.更新启动  HidIn[8],Total memory length
			totalLen = LoadData.Length;
			HidOutCmd[1] = 0x05;
			HidOutCmd[2] = 0x02;
			HidOutCmd[3] = UserCodeInfoNew[0];
			HidOutCmd[4] = UserCodeInfoNew[1];
			HidOutCmd[5] = UserCodeInfoNew[2];
			HidOutCmd[6] = UserCodeInfoNew[3];

			USBDev.WriteUSB(HidOutCmd, writeFilePackLen, USBCOMMANDTIMEOUT);
			Thread.Sleep(USBCOMMANDSLEEP);
			if (USBDev.ReadUSB(HidIn, writeFilePackLen, USBCOMMANDTIMEOUT) != 0)
			{
				if (
					HidIn[1] == 0x02 &&
					HidIn[2] == 0x02 &&
					HidIn[3] == 0
					)
				{
					ProgressStringUpdate(progressCurCount++, progressCount);

				}
				else
				{
					ProgressUpdateExit(MsgResourceGet("exitTip11", "更新完成失败！"), -1);
					return;
				}
			}
			else
			{
				ProgressSendError();
				return;
			}
			// Only a run that reaches this point moves from error to OK.
			countOK++;
			countError--;
			ProgressUpdateExit(MsgResourceGet("exitTip10", "更新完成"), -1);
		}


		/// <summary>
		/// Reads the header fields starting at offset, in the order UserInfoEncode writes them and
		/// in the machine's byte order (little-endian on x86/x64). It returns six display strings:
		/// address, file length, word checksum, byte checksum, boot-condition text and the trailing
		/// info text. Callers pass 4 for UserCodeInfoNew, 7 for a high-speed read reply (data from
		/// byte 3 plus 4 checksum bytes) and 4 for readFlash.
		/// </summary>
		void UserInfoDecode(byte[] data, int offset, ref string[] strInfo)
		{
			int pos = offset;
			uint[] tempInt = new uint[1];

			Buffer.BlockCopy(data, pos, tempInt, 0, 4);		//Code address
			pos += 4;
			uint codeAddr = tempInt[0];

			Buffer.BlockCopy(data, pos, tempInt, 0, 4);		//Code fileLength
			pos += 4;
			uint codeFileLen = tempInt[0];

			Buffer.BlockCopy(data, pos, tempInt, 0, 4);		//Code checNum32
			pos += 4;
			uint checkSum = tempInt[0];

			Buffer.BlockCopy(data, pos, tempInt, 0, 4);		//Code checSum32Bit
			pos += 4;
			uint checkSum32Bit = tempInt[0];

			// Two 32-bit words: the memory address to test and the value expected there.
			uint[] binMemory = new uint[2];
			Buffer.BlockCopy(data, pos, binMemory, 0, 8);	//Boot Memory
			pos += 8;

			// Type byte: bits 0-2 hold 1 (P0 pin), 2 (P1 pin) or 4 (memory word), with 5 and 6
			// combining a pin and a memory word; bit 4 is the required pin level. The next byte is
			// the pin number.
			byte memoryType = data[pos];		//Boot Memory Type
			pos += 1;
			byte memoryPos = data[pos];		//Boot Memory Type Pos
			pos += 1;

			// Length of the info text that follows, taken from header bytes 30-31.
			ushort[] codeOtherInfoLen = new ushort[1];
			Buffer.BlockCopy(data, pos, codeOtherInfoLen, 0, 2);

			pos += 2;

			string codeInfoStringAddr = String.Format("0x{0:X8}", codeAddr);
			string fileLenString = String.Format("0x{0:X8}", codeFileLen);
			// Element 2 shows the word checksum and element 3 the byte checksum, matching the
			// labels ButtonFileOpen_Click uses.
			string codeCheckSum = String.Format("0x{0:X8}", checkSum32Bit);
			string resCheckSum = String.Format("0x{0:X8}", checkSum);
			string codeInfoString;
			// (memoryType >> 4) & 1 recovers the level: type 0x16 with memoryPos 5 gives the text
			// for P1.5 == 1 or the memory word. Types without a listed case, including 0, fall to
			// the tip21 message.
			switch (memoryType)
			{
				case 1:
				case 0x11:
					codeInfoString = String.Format("P0.{0:d} == {1:d}", memoryPos, (memoryType >> 4) & 0x1);
					break;
				case 2:
				case 0x12:
					codeInfoString = String.Format("P1.{0:d} == {1:d}", memoryPos, (memoryType >> 4) & 0x1);
					break;
				case 4:
					codeInfoString = String.Format(MsgResourceGet("tip22", "无IO判断, Mem32(0x{0:X8})==0x{1:X8}"), binMemory[0], binMemory[1]);
					break;
				case 5:
				case 0x15:
					codeInfoString = String.Format(MsgResourceGet("tip20", "P0.{0:d}=={1:d} 或 Mem32(0x{2:X8})==0x{3:X8}"), memoryPos, (memoryType >> 4) & 0x1, binMemory[0], binMemory[1]);
					break;
				case 6:
				case 0x16:
					codeInfoString = String.Format(MsgResourceGet("tip19", "P1.{0:d}=={1:d} 或 Mem32(0x{2:X8})==0x{3:X8}"), memoryPos, (memoryType >> 4) & 0x1, binMemory[0], binMemory[1]);
					break;
				default:
					codeInfoString = MsgResourceGet("tip21", "无法进入BootUpdate模式");
					break;
			}

			string codeOtherInfoString = null;
			// Decoded only for lengths 1 to 224; the text is read as UTF-8 and NUL characters are
			// trimmed from both ends.
			if (codeOtherInfoLen[0] > 0 && codeOtherInfoLen[0] <= 224)
			{
				byte[] codeOtherInfo = new byte[codeOtherInfoLen[0]];
				System.Buffer.BlockCopy(data, pos, codeOtherInfo, 0, codeOtherInfoLen[0]);
				codeOtherInfoString = System.Text.Encoding.UTF8.GetString(codeOtherInfo).Trim("\0".ToCharArray());
			}

			strInfo = new string[6] { codeInfoStringAddr, fileLenString, codeCheckSum, resCheckSum, codeInfoString, codeOtherInfoString };
		}

		/// <summary>
		/// Packs the xml-derived strings into data at offset: [0] code address, [5] file length,
		/// [6] byte checksum and [7] word checksum, each hex with or without 0x. Then come the
		/// 8-byte memory condition from [3] and [4] and a 32-bit type word from [1] and [2]. It
		/// returns false when the memory address or the IO values are out of range; fields written
		/// before that point stay in data. Convert.ToUInt32 throws on text it cannot parse.
		/// </summary>
		bool UserInfoEncode(ref byte[] data, int offset, string[] strInfo)
		{
			int pos = offset;
			uint[] tempInt = new uint[3];

			// Splitting on "0x" with empty entries removed keeps the digits either way:
			// "0x00008000" and "00008000" both give 0x8000.
			tempInt[0] = Convert.ToUInt32(strInfo[0].Split(new String[1] { "0x" }, StringSplitOptions.RemoveEmptyEntries)[0], 16);
			Buffer.BlockCopy(tempInt, 0, data, pos, 4);		//Code address
			pos += 4;

			tempInt[0] = Convert.ToUInt32(strInfo[5].Split(new String[1] { "0x" }, StringSplitOptions.RemoveEmptyEntries)[0], 16);
			Buffer.BlockCopy(tempInt, 0, data, pos, 4);		//Code fileLength
			pos += 4;

			tempInt[0] = Convert.ToUInt32(strInfo[6].Split(new String[1] { "0x" }, StringSplitOptions.RemoveEmptyEntries)[0], 16);
			Buffer.BlockCopy(tempInt, 0, data, pos, 4);		//Code checSum32
			pos += 4;

			tempInt[0] = Convert.ToUInt32(strInfo[7].Split(new String[1] { "0x" }, StringSplitOptions.RemoveEmptyEntries)[0], 16);
			Buffer.BlockCopy(tempInt, 0, data, pos, 4);		//Code checSum32bit
			pos += 4;

			uint memoryType = 0;
			// With no memory condition, both words are 0xFFFFFFFF and the type gets no 4.
			tempInt[0] = 0xffff_ffff;
			tempInt[1] = 0xffff_ffff;
			if (strInfo[3] != null)
			{
				memoryType += 4;
				tempInt[0] = Convert.ToUInt32(strInfo[3].Split(new String[1] { "0x" }, StringSplitOptions.RemoveEmptyEntries)[0], 16);
				tempInt[1] = Convert.ToUInt32(strInfo[4].Split(new String[1] { "0x" }, StringSplitOptions.RemoveEmptyEntries)[0], 16);
				// The address must lie in one of four windows: below 0x00200000,
				// 0x10000000-0x1001FFFF, 0x20000000-0x20007FFF or 0x28000000-0x28007FFF; anything
				// else returns false.
				if (tempInt[0] >= 0x2800_8000)
				{
					return false;
				}
				if ((tempInt[0] < 0x2800_0000) && (tempInt[0] >= 0x2000_8000))
				{
					return false;
				}
				if ((tempInt[0] < 0x2000_0000) && (tempInt[0] >= 0x1002_0000))
				{
					return false;
				}
				if ((tempInt[0] < 0x1000_0000) && (tempInt[0] >= 0x0020_0000))
				{
					return false;
				}
			}
			Buffer.BlockCopy(tempInt, 0, data, pos, 8);		//Boot Memory Address
			pos += 8;

			tempInt[0] = memoryType;
			// strInfo[1] is the port/pin text such as "P1.5", split on "P" and "." into port 1 and
			// pin 5; strInfo[2] is the level as decimal text.
			if (strInfo[1] != null)
			{
				tempInt[0] = Convert.ToUInt32(strInfo[1].Split(new String[] { "P", "." }, StringSplitOptions.RemoveEmptyEntries)[0], 10);
				tempInt[1] = Convert.ToUInt32(strInfo[1].Split(new String[] { "P", "." }, StringSplitOptions.RemoveEmptyEntries)[1], 10);
				tempInt[2] = Convert.ToUInt32(strInfo[2], 10);
				if ((tempInt[0] <= 1) && (tempInt[1] <= 31) && (tempInt[2] <= 1))
				{
					// Type word = port + 1 + (level << 4) + (pin << 8), plus 4 if a memory
					// condition exists. For P1.5, level 1, with memory: 4 + 2 + 0x10 + 0x500 =
					// 0x516, stored as type byte 0x16 and pin byte 5.
					memoryType += tempInt[0] + 1 + (tempInt[1] << 8) + (tempInt[2] << 4);
					tempInt[0] = memoryType;
				}
				else
				{
					return false;
				}
			}
			// Four bytes are written, but the upper two are later replaced by the info-text
			// length.
			Buffer.BlockCopy(tempInt, 0, data, pos, 4);		//Boot Memory Type Info
			return true;
		}
		/// <summary>
		/// Returns true without asking once warningMsgCnt is 0. Otherwise it shows a Yes/No dialog,
		/// defaulting to No, with the serial address and the current serial, and uses up one count.
		/// </summary>
		bool WarningMsg()
		{
			if (warningMsgCnt != 0)
			{
				warningMsgCnt--;
				MessageBoxResult result = MessageBox.Show("序列号烧写地址：0x" + SNAddress.ToString("X8") + "\n序列号当前值：" + u64SN.ToString() + "\n请确认是否继续？", "Notice", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
				if (result == MessageBoxResult.Yes)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return true;
			}
		}
		/// <summary>
		/// Runs on the UI thread. The code update runs first if enabled, then the serial update,
		/// each on its own thread. The serial step runs whatever the code step's outcome was.
		/// Product ID 0x30ad selects the 64-byte routines; any other uses the 1024-byte ones.
		/// </summary>
		void UpdateCode()
		{
			if (UsbDeviceOpenFlag == true)
			{
				if (bStateCheckBoxSNEn == true)
				{
					if (WarningMsg() == false)
					{
						return;
					}
				}
				if (bStateCheckBoxCodeEn == true)
				{
					if (fileLoadFlag == true)
					{
						// Re-read here so edits to TextBoxVerInfo made after loading the file
						// reach the header.
						infoData = System.Text.Encoding.UTF8.GetBytes(TextBoxVerInfo.Text);
						// Seeds the shared buffer with the visible text; the worker's percentage
						// and summary rewrites then work on it.
						tbString = TextBox_Display.Text;
						GridIdUpdate.IsEnabled = false;
						Thread updateCodeThread;
						if (vptmp.ProductID == 0x30af)
						{
							updateCodeThread = new Thread(ProgressCodeUpdate);
						}
						else if (vptmp.ProductID == 0x30ad)
						{
							updateCodeThread = new Thread(ProgressCodeUpdateFullSpeed);
						}
						else
						{
							updateCodeThread = new Thread(ProgressCodeUpdate);
						}
						// Cleared before Start so a value left by an earlier exit or by the remove
						// handler does not end the wait early.
						threadEnd = false;
						updateCodeThread.Start();
						// Both conditions are needed: the remove handler can set threadEnd while
						// the worker is still running.
						while (true)
						{
							if (threadEnd == true && updateCodeThread.IsAlive == false)
							{
								break;
							}
							// Pumps messages so the dispatcher-queued ProgressTextUpdate calls run
							// while this thread waits.
							System.Windows.Forms.Application.DoEvents();
						}
						// Short pause before the controls are enabled again.
						System.Threading.Thread.Sleep(200);
						GridIdUpdate.IsEnabled = true;
					}
					else
					{
						TextBox_Display.Text += (MsgResourceGet("tip3", "请先打开文件") + "\n");
						TextBox_Display.ScrollToEnd();
					}
				}
				// Shows tbString before the serial step reads the display text again.
				ProgressTextUpdate();
				if (bStateCheckBoxSNEn == true)
				{
					infoData = System.Text.Encoding.UTF8.GetBytes(TextBoxVerInfo.Text);
					tbString = TextBox_Display.Text;
					GridIdUpdate.IsEnabled = false;
					Thread updateSnThread;
					if (vptmp.ProductID == 0x30af)
					{
						updateSnThread = new Thread(ProgressSNUpdate);
					}
					else if (vptmp.ProductID == 0x30ad)
					{
						updateSnThread = new Thread(ProgressSNUpdateFullSpeed);
					}
					else
					{
						updateSnThread = new Thread(ProgressSNUpdate);
					}
					threadEnd = false;
					updateSnThread.Start();
					while (true)
					{
						if (threadEnd == true && updateSnThread.IsAlive == false)
						{
							break;
						}
						System.Windows.Forms.Application.DoEvents();
					}
					System.Threading.Thread.Sleep(200);
					GridIdUpdate.IsEnabled = true;
				}
			}
			else
			{
				TextBox_Display.Text += (MsgResourceGet("tip4", "请先查找设备") + "\n");
				TextBox_Display.ScrollToEnd();
			}
		}

		/// <summary>
		/// Starts batch mode: locks the controls, refreshes the device list, subscribes the
		/// watchers, arms curUpdateEnable and opens the attached device. The confirmation dialog is
		/// shown here with warningMsgCnt set to 1, so UpdateCode's own WarningMsg call finds the
		/// count at 0 and does not ask again. Declining returns before any update; ButtonStop
		/// restores the controls.
		/// </summary>
		private void ButtonStart_Click(object sender, RoutedEventArgs e)
		{
			CheckBoxUpgrageEn.IsEnabled = false;
			CheckBoxSNEn.IsEnabled = false;
			ButtonCodeUpdate.IsEnabled = false;
			ButtonReset.IsEnabled = false;
			ButtonDevOpen.IsEnabled = false;
			ButtonFileOpen.IsEnabled = false;
			ButtonStart.IsEnabled = false;
			ButtonStop.IsEnabled = true;

			//标识更新中，插入USB则升级文件
			isUpdateRunning = true;

			// Refreshes vptmp before the watchers are subscribed.
			UsbDeviceRefresh();

			// Subscribes the same handlers with the same 200 ms interval as the constructor.
			USBDev.AddUSBEventWatcher(USBInsertEventHandler, USBRemoveEventHandler, new TimeSpan(0, 0, 0, 0, 200));
			// Armed before UsbDeviceOpen; the insert handler clears it only when it handles an
			// insertion.
			curUpdateEnable = true;
			UsbDeviceOpen();
			warningMsgCnt = 1;
			if (bStateCheckBoxSNEn == true)
			{
				if (WarningMsg() == false)
				{
					return;
				}
			}
			// Recorded for the serial log; later insertions count up from this value.
			SerialStart = u64SN;
			if (UsbDeviceOpenFlag == true)
			{
				UpdateCode();
			}
		}
		/// <summary>
		/// Logs the batch totals first, then clears the counters so the next batch logs from zero.
		/// </summary>
		private void ButtonStop_Click(object sender, RoutedEventArgs e)
		{
			SaveLog();
			countOK = 0;
			countError = 0;
			countOKSN = 0;
			countErrorSN = 0;


			CheckBoxUpgrageEn.IsEnabled = true;
			CheckBoxSNEn.IsEnabled = true;
			ButtonCodeUpdate.IsEnabled = true;
			ButtonDevOpen.IsEnabled = true;
			ButtonFileOpen.IsEnabled = true;
			ButtonStart.IsEnabled = true;
			ButtonStop.IsEnabled = false;
			isUpdateRunning = false;
			if (UsbDeviceOpenFlag == true)
			{
				ButtonReset.IsEnabled = true;
			}
		}
		/// <summary>
		/// Manual open. UsbDeviceOpen prints its own failure reasons, and this adds the not-found
		/// message.
		/// </summary>
		private void ButtonDevOpen_Click(object sender, RoutedEventArgs e)
		{
			UsbDeviceOpen();

			if (true == UsbDeviceOpenFlag)
			{
				ButtonReset.IsEnabled = true;
			}
			else
			{
				TextBox_Display.Text += (MsgResourceGet("tip5", "未查到该设备") + "\n");
				TextBox_Display.ScrollToEnd();
			}
		}

		/// <summary>
		/// Sends a 64-byte report carrying the current VID and PID in little-endian order at bytes
		/// 10-11 and 14-15 and the 25 serial digits from byte 19. It then waits 100 ms and treats a
		/// reply with byte 9 == 0 as success.
		/// </summary>
		private void ButtonIdUpdate_Click(object sender, RoutedEventArgs e)
		{
			if (true == UsbDeviceOpenFlag)
			{

				HidReportOut[4] = 0xe2;
				HidReportOut[8] = 0x82;

				HidReportOut[10] = (byte)(UsbVidOld);
				HidReportOut[11] = (byte)(UsbVidOld >> 8);
				HidReportOut[14] = (byte)(UsbPidOld);
				HidReportOut[15] = (byte)(UsbPidOld >> 8);
				Buffer.BlockCopy(SNValue, 0, HidReportOut, 19, SNValue.Length);
				USBDev.WriteUSB(HidReportOut, 64, USBCOMMANDTIMEOUT);

				TextBox_Display.Text += (MsgResourceGet("tip6", "PID/VID/序列号更新中...") + "\n");
				TextBox_Display.ScrollToEnd();
				Thread.Sleep(USBCOMMANDWAIT);
				// Both must hold: a reply was read within the timeout, and status byte 9 is zero.
				if (USBDev.ReadUSB(HidReportIn, 64, USBCOMMANDTIMEOUT) != 0 && HidReportIn[9] == 0)
				{
					TextBox_Display.Text += (MsgResourceGet("tip7", "更新完毕，重新插拔") + "\n");
					TextBox_Display.ScrollToEnd();
				}
				else
				{
					TextBox_Display.Text += (MsgResourceGet("tip8", "更新失败！") + "\n");
					TextBox_Display.ScrollToEnd();
				}
			}
			else
			{
				TextBox_Display.Text += (MsgResourceGet("tip4", "请先查找设备") + "\n");
				TextBox_Display.ScrollToEnd();
			}
		}
		/// <summary>
		/// Loads a .bin of at most 2 MB - 32 KB = 2064384 bytes, computes both checksums and pads
		/// it into LoadData. It then reads the .xml of the same name into BootConfig, encodes its
		/// boot settings into UserCodeInfoNew and decodes them again for display. fileLoadFlag and
		/// the start buttons are enabled only when every step succeeds. With the code placed at
		/// 0x8000, the size limit keeps its end at or below 0x200000.
		/// </summary>
		private void ButtonFileOpen_Click(object sender, RoutedEventArgs e)
		{
			string codeFilePath = "bin";
			ButtonStart.IsEnabled = false;
			ButtonCodeUpdate.IsEnabled = false;

			// 0 means success and 1 failure; codeFilePath is used afterwards as the chosen file's
			// path. Other results leave the display unchanged.
			int hr = ComnFunc.LoadBinFile(ref loadDataTemp, ref codeFilePath, true);
			if (hr == 0)
			{
				if (loadDataTemp.Length <= (2 * 1024 * 1024 - 32 * 1024))
				{

					//calc check sum
					codeChecksum = 0;
					// Primes the word checksum for the bytes missing from a last partial word.
					// With a length of 5, addLen is 1 and the sum starts at 0xFFFFFF00, so the
					// lone fifth byte counts as if its word were b4 | 0xFFFFFF00.
					int addLen = loadDataTemp.Length % 4;
					switch (addLen)
					{
						case 1:
							codeChecksum32Bit = 0xFFFF_FF00;
							break;
						case 2:
							codeChecksum32Bit = 0xFFFF_0000;
							break;
						case 3:
							codeChecksum32Bit = 0xFF00_0000;
							break;
						case 0:
						default:
							codeChecksum32Bit = 0x0000_0000;
							break;
					}

					// Plain sum of all bytes; the loop direction does not affect it.
					for (int loop = loadDataTemp.Length - 1; loop >= 0; loop--)
					{
						//codeChecksum
						codeChecksum += loadDataTemp[loop];
					}

					//LoadData是烧录进芯片的数据，256字节对齐，需要内存记号初始化为0xFF
					for (int loop = 0; loop < loadDataTemp.Length; loop += 1)
					{
						// Byte i is shifted by 8 × (i mod 4), building little-endian words that
						// add modulo 2^32.
						codeChecksum32Bit += (uint)loadDataTemp[loop] << ((loop % 4) * 8);
					}
					// Rounds up to a multiple of 256: 1000 bytes become 1024, and the tail is
					// filled with 0xFF.
					int codeSize = (loadDataTemp.Length + (0x100 - 1)) & ~0xff;
					LoadData = Enumerable.Repeat<byte>(0xFF, codeSize).ToArray();
					//loadDataTemp为代码流
					Buffer.BlockCopy(loadDataTemp, 0, LoadData, 0, loadDataTemp.Length);

					//打开xml
					BootConfig bootConfig;
					object usrConfig = null;
					// Drops the last three characters of the path and appends "xml", so a.bin
					// pairs with a.xml.
					string xmlName = codeFilePath.Substring(0, codeFilePath.Length - 3) + "xml";

					//xml -> struct bootConfig
					if (ComnFunc.LoadXML(ref usrConfig, typeof(BootConfig), xmlName))
					{
						// Each setting is split on brackets, commas and spaces. CodeAddress must
						// give exactly one token and defaults to "00008000"; IOInfo and MemoryInfo
						// must give two tokens or none.
						bootConfig = (BootConfig)usrConfig;
						//xmlInfoText   0地址；1IO口，2IO口索引；3内存，4内存值；5文件长度；6文件位域；7文件32位域
						string[] xmlInfoText = new string[8];

						//1取xmlInfoText第一项，取文件头0地址

						if (bootConfig.CodeAddress != null)
						{
							string[] substr = bootConfig.CodeAddress.Split(new char[] { '[', ']', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
							if (substr.Length != 1)
							{
								TextBox_Display.Text += (MsgResourceGet("tip9", "启动配置文件打开失败!") + "\n");
								TextBox_Display.ScrollToEnd();
								return;
							}
							else
							{
								xmlInfoText[0] = substr[0];
							}
						}
						else
						{
							xmlInfoText[0] = "00008000";
						}

						if (bootConfig.IOInfo == null)
						{
							xmlInfoText[1] = null;
							xmlInfoText[2] = null;
						}
						else
						{
							string[] substr = bootConfig.IOInfo.Split(new char[] { '[', ']', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
							if (substr.Length != 2)
							{
								if (substr.Length == 0)
								{
									xmlInfoText[1] = null;
									xmlInfoText[2] = null;
								}
								else
								{
									TextBox_Display.Text += (MsgResourceGet("tip9", "启动配置文件打开失败!") + "\n");
									TextBox_Display.ScrollToEnd();
									return;
								}
							}
							else
							{
								xmlInfoText[1] = substr[0];
								xmlInfoText[2] = substr[1];
							}
						}

						if (bootConfig.MemoryInfo == null)
						{
							xmlInfoText[3] = null;
							xmlInfoText[4] = null;
						}
						else
						{
							string[] substr = bootConfig.MemoryInfo.Split(new char[] { '[', ']', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
							if (substr.Length != 2)
							{
								if (substr.Length == 0)
								{
									xmlInfoText[3] = null;
									xmlInfoText[4] = null;
								}
								else
								{
									TextBox_Display.Text += (MsgResourceGet("tip9", "启动配置文件打开失败!") + "\n");
									TextBox_Display.ScrollToEnd();
									return;
								}
							}
							else
							{
								xmlInfoText[3] = substr[0];
								xmlInfoText[4] = substr[1];
							}
						}

						// At least one boot condition is required: an IO pin, a memory word, or
						// both.
						if (xmlInfoText[1] == null && xmlInfoText[3] == null)
						{
							TextBox_Display.Text += (MsgResourceGet("tip9", "启动配置文件打开失败!") + "\n");
							TextBox_Display.ScrollToEnd();
							return;
						}


						// Length and checksums go in as 8-digit hex text, which UserInfoEncode
						// parses back.
						xmlInfoText[5] = String.Format("{0:X8}", loadDataTemp.Length);
						xmlInfoText[6] = String.Format("{0:X8}", codeChecksum);
						xmlInfoText[7] = String.Format("{0:X8}", codeChecksum32Bit);
						// Encodes at offset 4 so bytes 0-3 stay free for the header checksum.
						if (UserInfoEncode(ref UserCodeInfoNew, 4, xmlInfoText) == true)
						{
							string[] xmlInfoTextJudge = null;
							//把存储的Cmd头信息转换为代码信息
							UserInfoDecode(UserCodeInfoNew, 4, ref xmlInfoTextJudge);

							TextBox_Display.Text += (MsgResourceGet("fileInfo1", "更新文件打开，文件信息如下：") + "\n");
							TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo2", "用户代码地址：\t{0:s}") + "\n", xmlInfoTextJudge[0]));
							TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo3", "用户代码长度：\t{0:s}") + "\n", xmlInfoTextJudge[1]));
							TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo4", "校验和(32位)：\t{0:s}") + "\n", xmlInfoTextJudge[2]));
							TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo5", "校验和(8位)：\t{0:s}") + "\n", xmlInfoTextJudge[3]));
							TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo6", "软件启动模式：\t{0:s}") + "\n", xmlInfoTextJudge[4]));
							TextBox_Display.ScrollToEnd();
							// Drops the "0x" prefix that UserInfoDecode adds.
							TextBoxFileLen.Text = xmlInfoTextJudge[1].Substring(2, xmlInfoTextJudge[1].Length - 2);
							TextBoxChecksum.Text = xmlInfoTextJudge[3].Substring(2, xmlInfoTextJudge[3].Length - 2);
							TextBoxFileName.Text = codeFilePath;
							fileLoadFlag = true;
							ButtonStart.IsEnabled = true;
							ButtonCodeUpdate.IsEnabled = true;

							// Text after the last backslash is the file name, which becomes the
							// default info text.
							TextBoxVerInfo.Text = codeFilePath.Substring(codeFilePath.LastIndexOf("\\") + 1, codeFilePath.Length - (codeFilePath.LastIndexOf("\\"))-1);

							codeFileName = codeFilePath.Substring(codeFilePath.LastIndexOf("\\") + 1, codeFilePath.Length - (codeFilePath.LastIndexOf("\\")) - 1);
						}
						else
						{
							TextBox_Display.Text += (MsgResourceGet("tip9", "启动配置文件打开失败!") + "\n");
							TextBox_Display.ScrollToEnd();
						}
						return;
					}
					else
					{
						TextBox_Display.Text += (MsgResourceGet("tip10", "缺少启动配置文件!") + "\n");
						TextBox_Display.ScrollToEnd();
						return;
					}
				}
				else
				{
					TextBox_Display.Text += (MsgResourceGet("tip11", "文件太大!") + "\n");
					TextBox_Display.ScrollToEnd();
				}
			}
			else if (hr == 1)
			{
				TextBox_Display.Text += (MsgResourceGet("tip17", "文件打开失败!") + "\n");
				TextBox_Display.ScrollToEnd();
			}
		}
		private void ButtonCodeUpdate_Click(object sender, RoutedEventArgs e)
		{
			// Allows one confirmation dialog for this manual run.
			warningMsgCnt = 1;
			UpdateCode();
		}
		/// <summary>
		/// Sends the command with operation bytes 0x01, 0x07 at the current transfer size without
		/// reading a reply, then marks the device closed.
		/// </summary>
		private void ButtonReset_Click(object sender, RoutedEventArgs e)
		{
			if (true == UsbDeviceOpenFlag)
			{
				HidOutCmd[1] = 0x01;
				HidOutCmd[2] = 0x07;

				USBDev.WriteUSB(HidOutCmd, WriteFilePackSize, USBCOMMANDTIMEOUT);
				DelayMS(USBCOMMANDSLEEP);
				UsbDeviceOpenFlag = false;
				TextBox_Display.Text += (MsgResourceGet("tip12", "设备重启") + "\n");
				TextBox_Display.ScrollToEnd();
			}
			else
			{
				TextBox_Display.Text += (MsgResourceGet("tip4", "请先查找设备") + "\n");
				TextBox_Display.ScrollToEnd();
			}
		}
		/// <summary>
		/// Rejects typed text containing any character outside the allowed set: decimal digits for
		/// the two serial boxes, hex digits for the rest. Setting Handled keeps the text out of the
		/// box.
		/// </summary>
		private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			TextBox tb = sender as TextBox;
			Regex re;
			if (tb.Name == "TextBoxSN" || tb.Name == "TextBoxSNValue")
			{
				re = new Regex("[^0-9]");
			}
			else
			{
				re = new Regex("[^A-Fa-f0-9]");
			}
			e.Handled = re.IsMatch(e.Text);
		}

		/// <summary>
		/// Enter commits the edit the same way as leaving the box.
		/// </summary>
		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				TextBox_LostFocus(sender, e);
			}
		}
		/// <summary>
		/// Commits the edited box by name: serial digits go into SNValue, the serial value into
		/// iSNNew, and the address and IDs are parsed as hex. On a parse failure the current values
		/// are assigned back to their properties, so the boxes show them again.
		/// </summary>
		private void TextBox_LostFocus(object sender, RoutedEventArgs e)
		{
			TextBox textBox = sender as TextBox;

			if (textBox.Name == "TextBoxSN")
			{
				int len = textBox.Text.Length;
				// Each character becomes one byte through Convert.ToByte on a one-digit string, so
				// "7" gives 7. Characters past 25 are ignored, and missing ones become 0.
				for (int i = 0; i < 25; i++)
				{
					if (i < len)
						SNValue[i] = Convert.ToByte(textBox.Text.Substring(i, 1));
					else
						SNValue[i] = 0;
				}
				// Pads the display on the right with '0' to 25 characters.
				len = 25 - len;
				while (len > 0)
				{
					textBox.Text = textBox.Text + "0";
					len--;
				}
				return;
			}

			if (textBox.Name == "TextBoxSNValue")
			{
				iSNNew = textBox.Text;

				return;
			}


			uint snAddr;
			if (textBox.Name == "TextBoxSNAddr")
			{
				if (UInt32.TryParse(textBox.Text, NumberStyles.HexNumber, null, out snAddr))
				{
					SNAddressNew = snAddr;

				}
				else
				{
					// Assigning the current value back redisplays it, replacing the text that
					// failed to parse.
					SNAddressNew = SNAddressNew;
				}
				return;
			}

			ushort vid;
			// One parse serves all four ID boxes. Text longer than four hex digits fails the
			// 16-bit parse, and then all four boxes are restored.
			if (UInt16.TryParse(textBox.Text, NumberStyles.HexNumber, null, out vid))
			{
				if (textBox.Name == "TextBoxCurVID")
				{
					UsbVidOld = vid;
					return;
				}
				if (textBox.Name == "TextBoxCurPID")
				{
					UsbPidOld = vid;
					return;
				}
				if (textBox.Name == "TextBoxNewVID")
				{
					UsbVidNew = vid;
					return;
				}
				if (textBox.Name == "TextBoxNewPID")
				{
					UsbPidNew = vid;
					return;
				}

			}
			else
			{
				UsbVidOld = UsbVidOld;
				UsbPidOld = UsbPidOld;

				UsbVidNew = UsbVidNew;
				UsbPidNew = UsbPidNew;
			}
		}

		/// <summary>
		/// Looks for exactly one HID device with the old VID/PID and opens it. It takes the product
		/// string of the matching USB tree entry as the current serial, sends ten 64-byte
		/// report/read cycles and marks the device open.
		/// </summary>
		private void ButtonTestHid_Click(object sender, RoutedEventArgs e)
		{

			Guid WinClassGuid = new Guid();
			Guid HidGuid = new Guid();
			HidD_GetHidGuid(ref HidGuid);
			List<ExternDevice.HIDD_VIDPID> myDeviceDetected = USBDev.GetDeviceVidPid(WinClassGuid, HidGuid);

			int usbDevNum = 0;
			if (myDeviceDetected != null)
			{
				usbDevNum = myDeviceDetected.Count;
				foreach (ExternDevice.HIDD_VIDPID vp in myDeviceDetected)
				{
					// Counts down from the total for every non-matching device, so usbDevNum ends
					// as the number of matches and vptmp holds the last one.
					if (vp.VendorID == UsbVidOld && vp.ProductID == UsbPidOld)
					{
						vptmp = vp;
					}
					else
					{
						usbDevNum--;
					}
				}
				// Opens only when there is exactly one match.
				if (usbDevNum == 1 && USBDev.OpenUSB(vptmp.DevicePath) == true)
				{
					_ = TreeViewUsbItem.AllUsbDevices;
					List<UsbNodeConnectionInformation> info = TreeViewUsbItem.GlobalList;

					string sSN = "";
					// If several tree entries match, the last one wins.
					foreach (UsbNodeConnectionInformation uci in info)
					{
						if (uci.DeviceDescriptor.idProduct == UsbPidOld && uci.DeviceDescriptor.idVendor == UsbVidOld)
						{
							sSN = uci.DeviceDescriptor.Product;
						}
					}
					// Report ID 0x11 goes in byte 0; the other bytes keep their earlier contents.
					HidReportOut[0] = 0x11;
					int cnt = 10;
					while (cnt-- != 0)
					{
						USBDev.WriteUSB(HidReportOut, 64, USBCOMMANDTIMEOUT);
						Thread.Sleep(USBCOMMANDSLEEP);
						USBDev.ReadUSB(HidReportIn, 64, USBCOMMANDTIMEOUT);
					}
					TextBox_Display.Text += (String.Format(MsgResourceGet("tip18", "设备已打开\n当前序列号：{0:s}") + "\n", sSN));
					TextBox_Display.ScrollToEnd();
					UsbDeviceOpenFlag = true;
				}
				else
				{
					UsbDeviceOpenFlag = false;
					TextBox_Display.Text += (MsgResourceGet("tip5", "未查到该设备") + "\n");
					TextBox_Display.ScrollToEnd();
				}
			}
		}

		/// <summary>
		/// Writes complete images in arrays of 32 KB + file length: the boot image at 0, the header
		/// (checksum, fields and text) at 0x4000, and the unpadded code at 0x8000. Chip types 0 and
		/// 1 get a full-speed and a high-speed file; type 2 gets only the full-speed one.
		/// </summary>
		private void ButtonFileCreate_Click(object sender, RoutedEventArgs e)
		{
			if (fileLoadFlag == true)
			{
				infoData = System.Text.Encoding.UTF8.GetBytes(TextBoxVerInfo.Text);
				tbString = TextBox_Display.Text;
				//LoadData保存了实际的数据
				byte[] loadDataAll = new byte[32 * 1024 + loadDataTemp.Length];
				byte[] loadDataAllHS = new byte[32 * 1024 + loadDataTemp.Length];
				string codeFilePath = TextBoxFileName.Text;
				// The boot image must stay below 0x4000; any bytes beyond that are overwritten by
				// the header copy.
				System.Buffer.BlockCopy(bootBin, 0, loadDataAll, 0, bootBin.Length);
				if (icType < 2)
				{
					System.Buffer.BlockCopy(bootBinHS, 0, loadDataAllHS, 0, bootBinHS.Length);
				}

				//写入升级信息的结构体
				int loadDataInfoLen = infoData.Length > 224 ? 224 : infoData.Length;
				// Same header construction as the update routines, but here the four checksum
				// bytes are included, so the fields land at 0x4004 just as they do when programmed
				// over USB.
				System.Buffer.BlockCopy(infoData, 0, UserCodeInfoNew, 32, loadDataInfoLen);
				UserCodeInfoNew[30] = (byte)(loadDataInfoLen);
				UserCodeInfoNew[31] = (byte)(loadDataInfoLen >> 8);
				uint checkSum = 0;
				for (int i = 4; i < 32; i++)
				{
					checkSum += UserCodeInfoNew[i];
				}
				UserCodeInfoNew[0] = (byte)(checkSum >> 0);
				UserCodeInfoNew[1] = (byte)(checkSum >> 8);
				UserCodeInfoNew[2] = (byte)(checkSum >> 16);
				UserCodeInfoNew[3] = (byte)(checkSum >> 24);
				// 32 header bytes (checksum, fields, text length) plus the text.
				loadDataInfoLen = loadDataInfoLen + 32;

				System.Buffer.BlockCopy(UserCodeInfoNew, 0, loadDataAll, 0x4000, loadDataInfoLen);
				System.Buffer.BlockCopy(loadDataTemp, 0, loadDataAll, 0x8000, loadDataTemp.Length);
				if (icType < 2)
				{
					System.Buffer.BlockCopy(UserCodeInfoNew, 0, loadDataAllHS, 0x4000, loadDataInfoLen);
					System.Buffer.BlockCopy(loadDataTemp, 0, loadDataAllHS, 0x8000, loadDataTemp.Length);
				}

				if (icType < 2)
				{
					// Replaces the last four characters, ".bin", with the suffix.
					string newSaveFileFS = codeFilePath.Substring(0, codeFilePath.Length - 4) + "_WithBootFS.bin";
					string newSaveFileNameFS = newSaveFileFS.Substring(newSaveFileFS.LastIndexOf("\\") + 1, newSaveFileFS.Length - (newSaveFileFS.LastIndexOf("\\")) - 1);
					string newSaveFileHS = codeFilePath.Substring(0, codeFilePath.Length - 4) + "_WithBootHS.bin";
					string newSaveFileNameHS = newSaveFileHS.Substring(newSaveFileHS.LastIndexOf("\\") + 1, newSaveFileHS.Length - (newSaveFileHS.LastIndexOf("\\")) - 1);

					ComnFunc.SaveBinFile(loadDataAll, newSaveFileFS);
					ComnFunc.SaveBinFile(loadDataAllHS, newSaveFileHS);
					TextBox_Display.Text += (String.Format(MsgResourceGet("tip14", "完整BIN已生成：\n支持全速USB升级——{0:s}\n支持高速USB升级——{1:s}") + "\n", newSaveFileNameFS, newSaveFileNameHS));
					TextBox_Display.ScrollToEnd();
				}
				else if (icType == 2)
				{
					string newSaveFileFS = codeFilePath.Substring(0, codeFilePath.Length - 4) + "_WithBootFS.bin";
					string newSaveFileNameFS = newSaveFileFS.Substring(newSaveFileFS.LastIndexOf("\\") + 1, newSaveFileFS.Length - (newSaveFileFS.LastIndexOf("\\")) - 1);
					ComnFunc.SaveBinFile(loadDataAll, newSaveFileFS);
					TextBox_Display.Text += (String.Format(MsgResourceGet("tip15", "完整BIN已生成：\n支持全速USB升级——{0:s}") + "\n", newSaveFileNameFS));
					TextBox_Display.ScrollToEnd();
				}
			}
			else
			{
				TextBox_Display.Text += (MsgResourceGet("tip3", "请先打开文件") + "\n");
				TextBox_Display.ScrollToEnd();
			}
		}

		/// <summary>
		/// Reads 512 bytes of the header area at 0x4000 in one 1024-byte transfer (address bytes 00
		/// 40 00, length bytes 00 02 00). A full-length reply whose stored sum matches the sum of
		/// the 28 following bytes is decoded and shown. A mismatch is reported as no user code, and
		/// either way the device counts as open.
		/// </summary>
		void DeviceOpenA0HighSpeed()
		{
			//Version
			HidOutCmd[1] = 0x07;
			HidOutCmd[2] = 0x05;
			HidOutCmd[3] = 0x00;
			HidOutCmd[4] = 0x40;
			HidOutCmd[5] = 0x00;
			HidOutCmd[6] = 0x00;
			HidOutCmd[7] = 0x02;
			HidOutCmd[8] = 0x00;
			USBDev.WriteUSB(HidOutCmd, 1024, USBCOMMANDTIMEOUT);
			DelayMS(USBCOMMANDSLEEP);
			// Anything other than a full 1024-byte reply marks the device closed.
			if (USBDev.ReadUSB(HidIn, 1024, USBCOMMANDTIMEOUT) == 1024)
			{

				uint[] checkSum32 = new uint[1];
				Buffer.BlockCopy(HidIn, 0x03, checkSum32, 0, 4);
				// HidIn[7] to HidIn[34] are the 28 field bytes that follow the checksum at
				// HidIn[3..6].
				uint checkSum = 0;
				//0为读指令头，1，2为指令反操作
				for (int i = 4; i < (28 + 4); i++)
				{
					checkSum += HidIn[3 + i];
				}
				if (checkSum == checkSum32[0])
				{
					string[] xmlInfoText = null;
					// Decodes from byte 7, just past the stored checksum.
					UserInfoDecode(HidIn, 7, ref xmlInfoText);
					TextBox_Display.Text += (MsgResourceGet("fileInfo1", "设备打开，用户软件信息如下：") + "\n");
					TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo2", "用户代码地址：\t{0:s}") + "\n", xmlInfoText[0]));
					TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo3", "用户代码长度：\t{0:s}") + "\n", xmlInfoText[1]));
					TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo4", "校验和(32位)：\t{0:s}") + "\n", xmlInfoText[2]));
					TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo5", "校验和(8位)：\t{0:s}") + "\n", xmlInfoText[3]));
					TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo6", "软件启动模式：\t{0:s}") + "\n", xmlInfoText[4]));
					TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo7", "软件其他信息：\t{0:s}") + "\n", xmlInfoText[5]));
					TextBox_Display.ScrollToEnd();

					UsbDeviceOpenFlag = true;
				}
				else
				{
					TextBox_Display.Text += (MsgResourceGet("tip16", "设备打开\n当前芯片无用户软件") + "\n");
					TextBox_Display.ScrollToEnd();
					UsbDeviceOpenFlag = true;
				}
			}
			else
			{
				UsbDeviceOpenFlag = false;
				TextBox_Display.Text += (MsgResourceGet("tip1", "设备更新代码异常") + "\n");
				TextBox_Display.ScrollToEnd();
			}
		}
		/// <summary>
		/// Reads the same 512-byte header area with 64-byte reports, 61 data bytes per reply after
		/// the 3 status bytes: eight reads of 61 (488 bytes), then one of 24. Only the low length
		/// byte is set, since each request is at most 61.
		/// </summary>
		void DeviceOpenA0FullSpeed()
		{

			int tempAddr = 0x4000;
			int tempLen = 512;
			int cnt = 61;
			int posRead = 0;
			byte[] readFlash = new byte[tempLen];
			while (tempLen > 0)
			{
				if (tempLen <= cnt)
				{
					cnt = tempLen;
				}
				//Version
				HidOutCmd[1] = 0x07;
				HidOutCmd[2] = 0x05;
				HidOutCmd[3] = (byte)(tempAddr & 0xff);
				HidOutCmd[4] = (byte)((tempAddr >> 8) & 0xff);
				HidOutCmd[5] = (byte)((tempAddr >> 16) & 0xff);
				HidOutCmd[6] = (byte)(cnt & 0xff);
				HidOutCmd[7] = 0x00;
				HidOutCmd[8] = 0x00;
				USBDev.WriteUSB(HidOutCmd, 64, USBCOMMANDTIMEOUT);
				DelayMS(USBCOMMANDSLEEP);
				// A reply shorter than 64 bytes stops the read and reports the device error.
				if (USBDev.ReadUSB(HidIn, 64, USBCOMMANDTIMEOUT) == 64)
				{
					Buffer.BlockCopy(HidIn, 0x03, readFlash, posRead, cnt);
				}
				else
				{
					UsbDeviceOpenFlag = false;
					TextBox_Display.Text += (MsgResourceGet("tip1", "设备更新代码异常") + "\n");
					TextBox_Display.ScrollToEnd();
					return;
				}
				posRead += cnt;
				tempLen -= cnt;
				tempAddr += cnt;
			}
			uint[] checkSum32 = new uint[1];
			Buffer.BlockCopy(readFlash, 0, checkSum32, 0, 4);
			uint checkSum = 0;
			//0为读指令头，1，2为指令反操作
			for (int i = 0; i < (28); i++)
			{
				checkSum += readFlash[4 + i];
			}
			// Same check as the high-speed routine, applied to readFlash with its data from byte
			// 0.
			if (checkSum == checkSum32[0])
			{
				string[] xmlInfoText = null;
				UserInfoDecode(readFlash, 4, ref xmlInfoText);
				TextBox_Display.Text += (MsgResourceGet("fileInfo1", "设备打开，用户软件信息如下：") + "\n");
				TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo2", "用户代码地址：\t{0:s}") + "\n", xmlInfoText[0]));
				TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo3", "用户代码长度：\t{0:s}") + "\n", xmlInfoText[1]));
				TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo4", "校验和(32位)：\t{0:s}") + "\n", xmlInfoText[2]));
				TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo5", "校验和(8位)：\t{0:s}") + "\n", xmlInfoText[3]));
				TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo6", "软件启动模式：\t{0:s}") + "\n", xmlInfoText[4]));
				TextBox_Display.Text += (String.Format(MsgResourceGet("fileInfo7", "软件其他信息：\t{0:s}") + "\n", xmlInfoText[5]));
				TextBox_Display.ScrollToEnd();

				UsbDeviceOpenFlag = true;
			}
			else
			{
				TextBox_Display.Text += (MsgResourceGet("tip16", "设备打开\n当前芯片无用户软件") + "\n");
				TextBox_Display.ScrollToEnd();
				UsbDeviceOpenFlag = true;
			}
		}
		/// <summary>
		/// Busy-waits while pumping the thread's messages so the window stays responsive; with ms =
		/// 1 it returns after about a millisecond.
		/// </summary>
		public void DelayMS(int ms)
		{

			DateTime current = DateTime.Now;
			while (current.AddMilliseconds(ms) > DateTime.Now)
			{
				System.Windows.Forms.Application.DoEvents();
			}
		}
		/// <summary>
		/// Sends the request report (0x51, 0x01, and 0x3FFF in bytes 2-3), reads and ignores the
		/// reply, and waits USBCOMMANDTIMEOUT (500 ms). It then reopens with enterBootModeFlag set,
		/// so a device that is still not in update mode is not asked again.
		/// </summary>
		void DeviceOpenEnterBootMode()
		{
			HidReportOut[0] = 0x51;
			HidReportOut[1] = 0x01;//spi-timecout(2bytes)
			int type_id = 0x3fff;
			HidReportOut[2] = (byte)(type_id);
			HidReportOut[3] = (byte)(type_id >> 8);

			USBDev.WriteUSB(HidReportOut, 64, USBCOMMANDTIMEOUT);

			DelayMS(USBCOMMANDSLEEP);
			USBDev.ReadUSB(HidReportIn, 64, USBCOMMANDTIMEOUT);


			TextBox_Display.Text += (MsgResourceGet("tip13", "设备准备进入更新模式，请稍等") + "\n");
			TextBox_Display.ScrollToEnd();

			DelayMS(USBCOMMANDTIMEOUT);
			enterBootModeFlag = true;
			UsbDeviceOpen();
			enterBootModeFlag = false;
		}

		/// <summary>
		/// Enabling serial writes unlocks the update buttons even without a loaded file; disabling
		/// them locks the buttons only when code update is also off.
		/// </summary>
		private void CheckBoxSNEn_Click(object sender, RoutedEventArgs e)
		{
			bStateCheckBoxSNEn = CheckBoxSNEn.IsChecked.Value;
			if (bStateCheckBoxSNEn == false)
			{
				if (bStateCheckBoxCodeEn == false)
				{
					ButtonCodeUpdate.IsEnabled = false;
					ButtonStart.IsEnabled = false;
				}
				TextBoxSNAddr.IsEnabled = false;
				TextBoxSNValue.IsEnabled = false;

				LabelSNAddr.IsEnabled = false;
				LabelSNValue.IsEnabled = false;

			}
			else//true
			{

				ButtonCodeUpdate.IsEnabled = true;
				ButtonStart.IsEnabled = true;
				TextBoxSNAddr.IsEnabled = true;
				TextBoxSNValue.IsEnabled = true;

				LabelSNAddr.IsEnabled = true;
				LabelSNValue.IsEnabled = true;

			}
		}

		/// <summary>
		/// Re-enabling code update unlocks the buttons only when serial writing is off and a file
		/// is loaded; with serial writing on, they are already unlocked.
		/// </summary>
		private void CheckBoxUpgrageEn_Click(object sender, RoutedEventArgs e)
		{
			bStateCheckBoxCodeEn = CheckBoxUpgrageEn.IsChecked.Value;
			if (bStateCheckBoxCodeEn == false)
			{
				if (bStateCheckBoxSNEn == false)
				{
					ButtonCodeUpdate.IsEnabled = false;
					ButtonStart.IsEnabled = false;
				}

				ButtonFileOpen.IsEnabled = false;
				ButtonFileCreate.IsEnabled = false;

				TextBoxChecksum.IsEnabled = false;
				TextBoxFileLen.IsEnabled = false;
				TextBoxVerInfo.IsEnabled = false;
				TextBoxFileName.IsEnabled = false;
				LabelFileName.IsEnabled = false;
				LabelChecksum.IsEnabled = false;
				LabelFileLen.IsEnabled = false;
				LabelVerInfo.IsEnabled = false;

			}
			else//true
			{
				if (bStateCheckBoxSNEn == false)
				{
					//add 录制程序的定制功能
					if (fileLoadFlag == true)
					{
						ButtonCodeUpdate.IsEnabled = true;
						ButtonStart.IsEnabled = true;
					}
				}
				ButtonFileOpen.IsEnabled = true;
				ButtonFileCreate.IsEnabled = true;

				TextBoxChecksum.IsEnabled = true;
				TextBoxFileLen.IsEnabled = true;
				TextBoxVerInfo.IsEnabled = true;
				TextBoxFileName.IsEnabled = true;
				LabelFileName.IsEnabled = true;
				LabelChecksum.IsEnabled = true;
				LabelFileLen.IsEnabled = true;
				LabelVerInfo.IsEnabled = true;
			}
		}

		/// <summary>
		/// Appends one line for each kind of run that happened. The serial log gets the start
		/// serial, total, OK and error counts; the code log gets the file name and the same counts.
		/// File names include the current year, so each year gets its own files in the working
		/// directory.
		/// </summary>
		void SaveLog()
		{
			if (countOKSN + countErrorSN != 0)
			{
				String snLog = "LogSN" + System.DateTime.Now.ToString("_yyyy") + ".txt";
				String info = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

				info += ":" + "[SerialStart:" + String.Format("{0:D14}", SerialStart) + "], ";
				info += "[TotalNumber:" + String.Format("{0:D5}", countOKSN + countErrorSN) + "], ";
				info += "[NumberOK:" + String.Format("{0:D5}", countOKSN) + "], ";
				info += "[NumberError:" + String.Format("{0:D5}", countErrorSN) + "]";
				FileStream fs;
				StreamWriter sw;
				//如果文件不存在就创建文件，如果文件存在就追加到文件末尾。
				if (!File.Exists(snLog))
				{
					// A new file is created; an existing one is opened and positioned at its end
					// so the new line is appended.
					fs = new FileStream(snLog, FileMode.Create, FileAccess.Write);

					sw = new StreamWriter(fs);

				}
				else
				{
					fs = new FileStream(snLog, FileMode.Open, FileAccess.Write);

					fs.Position = fs.Length;

					sw = new StreamWriter(fs);
				}

				sw.WriteLine(info);

				sw.Close();
				fs.Close();
			}
			if (countOK + countError != 0)
			{
				String updateLog = "LogCode" + System.DateTime.Now.ToString("_yyyy") + ".txt";
				String info = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

				info += ":" + "[CodeFileName: " + codeFileName + "], ";
				info += "[TotalNumber:" + String.Format("{0:D5}", countOK + countError) + "], ";
				info += "[NumberOK:" + String.Format("{0:D5}", countOK) + "], ";
				info += "[NumberError:" + String.Format("{0:D5}", countError) + "]";
				FileStream fs;
				StreamWriter sw;
				//如果文件不存在就创建文件，如果文件存在就追加到文件末尾。
				if (!File.Exists(updateLog))
				{
					fs = new FileStream(updateLog, FileMode.Create, FileAccess.Write);

					sw = new StreamWriter(fs);

				}
				else
				{
					fs = new FileStream(updateLog, FileMode.Open, FileAccess.Write);

					fs.Position = fs.Length;

					sw = new StreamWriter(fs);
				}

				sw.WriteLine(info);

				sw.Close();
				fs.Close();
			}
		}

		/// <summary>
		/// Clears the display and switches both the UI text service and the resource culture used
		/// by MsgResourceGet: index 0 selects zh-CN and any other index en-US.
		/// </summary>
		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			ComboBox comboBox = sender as ComboBox;
			TextBox_Display.Clear();

			if (comboBox.SelectedIndex == 0)
			{
				Notify.LangTextService.Current.ChangedCulture("zh-CN");
				text_res.MSG_Language.Culture = CultureInfo.GetCultureInfo("zh-CN");
			}
			else
			{
				Notify.LangTextService.Current.ChangedCulture("en-US");
				text_res.MSG_Language.Culture = CultureInfo.GetCultureInfo("en-US");
			}
		}
	}
}
