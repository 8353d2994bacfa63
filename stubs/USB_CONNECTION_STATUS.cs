// Stand-in for the USB tree-view library that src/Data/ManagedUsbReport.cs comes from:
// the connection status type that UsbNodeConnectionInformation holds.
namespace Splash.IO.PORTS
{
	public enum USB_CONNECTION_STATUS
	{
		NoDeviceConnected,
		DeviceConnected
	}
}
