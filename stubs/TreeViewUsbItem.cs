// Stand-in for the USB tree-view library that src/Data/ManagedUsbReport.cs comes from:
// lists the USB devices attached now through WMI, with the fields that MainWindow reads.
using System;
using System.Collections.Generic;
using System.Management;
using Splash.IO.PORTS;

namespace WPFUsbView
{
	public class TreeViewUsbItem
	{
		public static List<UsbNodeConnectionInformation> GlobalList = new List<UsbNodeConnectionInformation>();

		public static List<UsbNodeConnectionInformation> AllUsbDevices
		{
			get
			{
				GlobalList.Clear();
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\VID[_]%'"))
				{
					foreach (ManagementObject device in searcher.Get())
					{
						//USB\VID_0A67&PID_30AD\...
						string id = (string)device["DeviceID"];
						UsbNodeConnectionInformation node = new UsbNodeConnectionInformation();
						node.DeviceDescriptor.idVendor = Convert.ToUInt16(id.Substring(8, 4), 16);
						node.DeviceDescriptor.idProduct = Convert.ToUInt16(id.Substring(17, 4), 16);
						node.DeviceDescriptor.Product = ProductString(device) ?? (string)device["Name"];
						GlobalList.Add(node);
					}
				}
				return GlobalList;
			}
		}

		//设备上报的产品字符串
		static string ProductString(ManagementObject device)
		{
			ManagementBaseObject inParams = device.GetMethodParameters("GetDeviceProperties");
			inParams["devicePropertyKeys"] = new string[] { "DEVPKEY_Device_BusReportedDeviceDesc" };
			ManagementBaseObject outParams = device.InvokeMethod("GetDeviceProperties", inParams, null);
			ManagementBaseObject[] properties = (ManagementBaseObject[])outParams["deviceProperties"];
			return properties.Length > 0 ? properties[0]["Data"] as string : null;
		}
	}
}
