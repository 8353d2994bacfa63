/*
 * Defines plain data holders for a USB report: enums and structs for host controllers, hubs, hub
 * nodes, port connections, endpoint pipes and device descriptors. The types have only public
 * fields and no methods, so they enforce no rules of their own. Whatever fills them decides which
 * fields get values.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace Splash.IO.PORTS
{
    #region -PortsStatus Enums-
    public enum USB_HUB_NODE : uint
    {
        UsbHub = 0,
        UsbMIParent = 1
    }

    /// <summary>
    /// The byte underlying type matches the raw Speed byte of UsbNodeConnectionInformation, so a
    /// cast maps it straight onto these names.
    /// </summary>
    public enum USB_DEVICE_SPEED : byte
    {
        UsbLowSpeed = 0,
        UsbFullSpeed = 1,
        UsbHighSpeed = 2,
        UsbSuperSpeed = 3
    }
    #endregion -PortsStatus Enums-

    #region -PortsStatus Structures-
    public struct HostControllerInfo
    {
        public string PNPDeviceID;
        public string Name;
        public string HcdDriverKeyName;
    };

    public struct UsbHubInfo
    {
        public string PNPDeviceID;
        public string Name;
        public string Status;
    };

    public struct UsbNodeInformation
    {
        public string DevicePath;
        public string PNPDeviceID;
        public string Name;
        public USB_HUB_NODE NodeType;
        public bool HubIsBusPowered;
        public int NumberOfPorts;
        public Int16 HubCharacteristics;
        /// <summary>
        /// In the USB hub descriptor this counts 2 ms units, so a value of 50 means 100 ms.
        /// </summary>
        public byte PowerOnToPowerGood;
        public byte HubControlCurrent;
        public int NumberOfInterfaces;		// high speed hubs only
    }

    public struct UsbPipeInfo
    {
        public UInt32 ScheduleOffset;		// high speed hubs only

        // USB_ENDPOINT_DESCRIPTOR
        public byte bDescriptorType;
        /// <summary>
        /// Per the USB standard, bit 7 gives the direction (set means IN) and the low four bits
        /// give the endpoint number, so 0x81 is endpoint 1 IN.
        /// </summary>
        public byte bEndpointAddress;
        /// <summary>
        /// The low two bits give the transfer type: 0 control, 1 isochronous, 2 bulk, 3 interrupt.
        /// </summary>
        public byte bmAttributes;
        public UInt16 wMaxPacketSize;
        public byte bInterval;
    }

    public struct UsbNodeConnectionInformation
    {
        public string DevicePath;
        public int ConnectionIndex;
        public UsbDeviceDescriptor DeviceDescriptor;
        public byte CurrentConfigurationValue;
        /// <summary>
        /// Holds a raw byte rather than the USB_DEVICE_SPEED enum; a value of 2 casts to
        /// UsbHighSpeed.
        /// </summary>
        public byte Speed;
        public bool DeviceIsHub;
        public int DeviceAddress;
        public int NumberOfOpenPipes;
        public USB_CONNECTION_STATUS ConnectionStatus;
        /// <summary>
        /// Stays null in a default-constructed struct until code assigns a list.
        /// </summary>
        public List<UsbPipeInfo> PipeList;
    }

    public struct UsbDeviceDescriptor
    {
        public byte bDescriptorType;
        public string UsbVersion;
        public byte bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bMaxPacketSize0;
        public UInt16 idVendor;
        public UInt16 idProduct;
        public string DeviceVersion;
        public string Manufacturer;
        public string Product;
        public string SerialNumber;
        public byte bNumConfigurations;
    }

    public struct USBControllerDevice
    {
        /// <summary>
        /// Antecedent and Dependent hold the two ends of the association as strings, which this
        /// struct keeps without parsing.
        /// </summary>
        public string Antecedent;
        public string Dependent;
    }
    #endregion -PortsStatus Structures-
}
