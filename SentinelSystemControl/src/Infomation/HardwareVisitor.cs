using System.Linq;
using OpenHardwareMonitor.Hardware;
using CompanionLib;

namespace SentinelSystemControl.Infomation
{
	/// <summary>
	/// from OpenHardwareMonitor sample.
	/// </summary>
	public class HardwareVisitor : IVisitor
	{
		#region enum

		/// <summary>
		/// Labels only; they are converted to text and attached to each reading, no conversion is
		/// applied.
		/// </summary>
		public enum Units
		{
			Celcius,
			Percentage,
			MHz,
		}
		#endregion
		private static HardwareVisitor m_Instance = null;
		internal Computer computer;


		/// <summary>
		/// Opening the computer once here lets all readers share one hardware session.
		/// </summary>
		private HardwareVisitor()
		{
			computer = new Computer();
			computer.Open();
		}

		public static HardwareVisitor Instance
		{
			get
			{
				// Lazy creation with no locking; first access opens the hardware.
				if (m_Instance == null)
				{
					m_Instance = new HardwareVisitor();
				}
				return m_Instance;
			}
		}

		public void Start()
        {
            VisitComputer(computer);
        }

		public void VisitComputer(IComputer computer)
		{
			computer.Traverse(this);
		}

		/// <summary>
		/// Updates this node, then recurses into sub-hardware so nested sensors are refreshed too.
		/// </summary>
		public void VisitHardware(IHardware hardware)
		{
			hardware.Update();
			foreach (IHardware subHardware in hardware.SubHardware) subHardware.Accept(this);
		}

		public void VisitParameter(IParameter parameter) { }

		public void VisitSensor(ISensor sensor) { }
	}
}
