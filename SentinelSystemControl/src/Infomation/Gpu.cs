using OpenHardwareMonitor.Hardware;
using CompanionLib;

namespace SentinelSystemControl.Infomation
{
    /// <summary>
    /// Publishes GPU queries under "Gpu"; only NVIDIA and ATI hardware types are read, so other
    /// graphics adapters yield an empty result.
    /// </summary>
    class Gpu: ApiSubjectObject
    {
        private struct GpuSensor
        {
            public string name;
            public string gpuId;
            public float? value;
            public string type;
            public string unit;
        }

        public Gpu (CompanionLib.CompanionClass companion, string ownerName)
            : base(companion.Client, "Gpu", ownerName)
        {
            TryToAddMethod("Load", new Method(this.Load));
            TryToAddMethod("Temperature", new Method(this.Temperature));
            TryToAddMethod("Clock", new Method(this.Clock));
        }

		/// <summary>
		/// Same pattern as the CPU reader but keys are "name type" with a space, e.g. "GPU Core
		/// Temperature". The key omits the adapter name, so two cards with matching sensor names
		/// collide.
		/// </summary>
		private static void GetSensor(ref DataDictionary data, SensorType type, HardwareVisitor.Units unit)
        {
            // Updates all hardware first; without this the sensor values stay stale.
            HardwareVisitor.Instance.Start();

            foreach (var hw in HardwareVisitor.Instance.computer.Hardware)
            {
                if (HardwareType.GpuNvidia == hw.HardwareType || HardwareType.GpuAti == hw.HardwareType)
                {
                    foreach (var sensor in hw.Sensors)
                    {
                        if (type == sensor.SensorType)
                        {
                            GpuSensor me = new GpuSensor();
                            me.name = sensor.Name;
                            me.gpuId = hw.Name;
                            me.type = sensor.SensorType.ToString();
                            me.unit = unit.ToString();
                            me.value = sensor.Value;
                            data.Add(me.name +" "+ me.type, me);
                        }
                    }
                }
            }
        }

        private void Load(ref DataDictionary data)
        {
            GetSensor(ref data, SensorType.Load, HardwareVisitor.Units.Percentage);
        }

        private void Temperature(ref DataDictionary data)
        {
            GetSensor(ref data, SensorType.Temperature, HardwareVisitor.Units.Celcius);
        }

        private void Clock(ref DataDictionary data)
        {
            GetSensor(ref data, SensorType.Clock, HardwareVisitor.Units.MHz);
        }
    }
}
