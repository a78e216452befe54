// STAND-IN for the keyboard device of the Zalvazo.Devices library. A keyboard is a file in the
// TorontoDevice.InterfaceGuid folder (see DeviceList.cs) holding profile, alias and active; the
// vendor commands sent to it are written there as vendor=request,value,index.
using System;
using System.Collections.Generic;

namespace Zalvazo.Devices
{
    public class TorontoDevice
    {
        public static readonly Guid InterfaceGuid = new Guid("7d6a5b1e-2c4f-4e58-a0c3-1b9e8f2d4c60");

        public TorontoDevice(string linkName)
        {
            LinkName = linkName;
        }

        public string LinkName { get; private set; }

        public string Profile
        {
            get { return Value("profile"); }
            set { Store("profile", value); }
        }

        public Guid Alias
        {
            get
            {
                Guid alias;
                return Guid.TryParse(Value("alias"), out alias) ? alias : Guid.Empty;
            }
        }

        public bool IsProfileActive
        {
            get { return Value("active") == "1"; }
        }

        public void VendorCommandOut(byte request, ushort value, ushort index)
        {
            Store("vendor", request + "," + value + "," + index);
        }

        private string Value(string key)
        {
            string value;
            return DeviceEntry.Read(InterfaceGuid, LinkName).TryGetValue(key, out value) ? value : "";
        }

        private void Store(string key, string value)
        {
            Dictionary<string, string> values = DeviceEntry.Read(InterfaceGuid, LinkName);
            values[key] = value;
            DeviceEntry.Write(InterfaceGuid, LinkName, values);
        }
    }
}
