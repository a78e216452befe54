using System;
using OpenHardwareMonitor.Hardware;
using CompanionLib;

namespace SentinelSystemControl.Infomation
{
    /// <summary>
    /// Publishes CPU queries (Count, Load, Temperature, Clock) under the subject name "Cpu"; every
    /// query reads from the shared HardwareVisitor computer.
    /// </summary>
    class Cpu : ApiSubjectObject
    {
        private struct CPUSensor
        {
            public string name;
            public string cpuId;
            public float? value;
            public string type;
            public string unit;
        }

        public Cpu(CompanionLib.CompanionClass companion, string ownerName)
            : base(companion.Client, "Cpu", ownerName)
        {
            TryToAddMethod("Count", new Method(this.NumberOfCpu));
            TryToAddMethod("Load", new Method(this.Load));
            TryToAddMethod("Temperature", new Method(this.Temperature));
            TryToAddMethod("Clock", new Method(this.Clock));

            HardwareVisitor.Instance.computer.HDDEnabled = true;
            var c = HardwareVisitor.Instance.computer.Hardware;

        }

        /// <summary>
        /// Refreshes all hardware, then adds one entry per CPU sensor of the requested type. The
        /// key is sensor name plus type with no separator, e.g. "CPU Total" + "Load" gives "CPU
        /// TotalLoad". The unit is whatever the caller passes, not read from the sensor.
        /// </summary>
        private static void GetSensor(ref DataDictionary data, SensorType type, HardwareVisitor.Units unit)
        {
            // Sensor values are only current after Start updates every hardware node, so this must
            // run before reading.
            HardwareVisitor.Instance.Start();

            foreach (var hw in HardwareVisitor.Instance.computer.Hardware)
            {
                if(HardwareType.CPU == hw.HardwareType)
                {
                    foreach (var sensor in hw.Sensors)
                    {
                        if (type == sensor.SensorType)
                        {
                            CPUSensor me = new CPUSensor();
                            me.name = sensor.Name;
                            me.cpuId = hw.Name;
                            me.type = sensor.SensorType.ToString();
                            me.unit = unit.ToString();
                            // Value is nullable; a sensor with no reading is still added, with a
                            // null value.
                            me.value = sensor.Value;
                            // Two CPUs exposing the same sensor name produce the same key, since
                            // hw.Name is not part of it.
                            data.Add(me.name + me.type, me);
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

        private void NumberOfCpu(ref DataDictionary data)
        {
            // Logical processor count from the runtime, not from the monitor library.
            data.Add("CpuCount", Environment.ProcessorCount);

        }

    }
}
