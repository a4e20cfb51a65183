/*
 * Log entry for a USB device being attached or removed, always with "USB" as its port. Each typed
 * property keeps the raw value and, on every set, writes a text form into the base entry's fields.
 * Manufacturer, serial number and description map straight onto base fields.
 */
using System;

namespace ObdeDor
{
    internal class UsbLogEntry : DockWorksLogEntry
    {
        public UsbLogEntry(bool inserted)
            : base(inserted ? LogEntryType.DeviceInserted : LogEntryType.DeviceRemoved) 
        {
            this.PortProperty = "USB";
        }

        private UInt16 _vendorId = 0;
        private UInt16 _productId = 0;
        private byte _deviceClass = 0;

        public UInt16 VendorId
        {
            get { return this._vendorId; }
            set
            {
                this._vendorId = value;
                // X4 pads to four uppercase hex digits: vendor ID 1155 is written as "0x0483".
                this.VendorIdProperty = string.Format("0x{0:X4}", this._vendorId);
            }
        }
        public UInt16 ProductId
        {
            get { return this._productId; }
            set
            {
                this._productId = value;
                this.ProductIdProperty = string.Format("0x{0:X4}", this._productId);
            }
        }

        public byte DeviceClass
        {
            get { return this._deviceClass; }
            set
            {
                this._deviceClass = value;
                // Only the storage base class gives "Storage"; every other class value gives
                // "Device (non-storage)". If this setter is never called, neither field is
                // written.
                this.TypeProperty = this._deviceClass == (byte)WDK.USB.USB.BaseClass.Storage ? "Storage" : "Device (non-storage)";
                this.DeviceTypeProperty = WDK.USB.USB.GetUsbBaseClassDescription(this._deviceClass);
            }
        }
        public string Manufacturer
        {
            get { return this.ManufacturerProperty; }
            set { this.ManufacturerProperty = value; }
        }
        public string SerialNumber
        {
            get { return this.DistinctIdProperty; }
            set { this.DistinctIdProperty = value; }
        }
        public string Description
        {
            get { return this.DescriptionProperty; }
            set { this.DescriptionProperty = value; }
        }
    }
}
