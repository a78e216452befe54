/*
 * Declares a payload-free observer pattern, in which subjects notify registered observers, plus a
 * separate observer that receives a trigger and a process.
 */
namespace TalviVo
{
    using System.Diagnostics;

    public interface IGenericObserver
    {
        void Notify();
    }

    public interface IGenericSubject
    {
        void NotifyObservers();
        bool RegisterObserver(IGenericObserver obs);
        bool UnregisterObserver(IGenericObserver obs);
    }

    public interface ProcessObserver
    {
        /// <summary>
        /// Process here is System.Diagnostics.Process, brought in by the using directive.
        /// </summary>
        void Notify(TriggerType trigger, Process process);
    }
}
