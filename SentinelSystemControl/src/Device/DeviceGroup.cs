using CompanionLib;


namespace SentinelSystemControl.Device
{
    class DeviceGroup : ApiObjectGroup
    {
        CompanionClass m_Companion;
        public DeviceGroup(CompanionClass companion, string ownerName)
            : base(companion.Client, "Devices", ownerName)
        {
            m_Companion = companion;
            TryToAddObject(new Toronto(m_Companion, OwnerName));
        }

    }
}
