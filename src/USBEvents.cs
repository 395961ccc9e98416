using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace J3ProgrammerGUI
{
    /// <summary>
    /// Watches the serial ports: about once a second, on a timer thread, it raises USBAddedEvent
    /// when a port name appears and USBRemovedEvent when one goes.
    /// </summary>
    public class USBEvents
    {
        public event EventHandler USBAddedEvent;
        public event EventHandler USBRemovedEvent;

        private string[] m_ports = SerialPort.GetPortNames();
        private readonly Timer m_timer;

        public USBEvents()
        {
            m_timer = new Timer(Poll, null, 1000, Timeout.Infinite);
        }

        private void Poll(object state)
        {
            string[] ports = SerialPort.GetPortNames();
            bool bAdded = ports.Except(m_ports).Any();
            bool bRemoved = m_ports.Except(ports).Any();
            m_ports = ports;

            if (bAdded)
            {
                USBAddedEvent?.Invoke(this, EventArgs.Empty);
            }
            if (bRemoved)
            {
                USBRemovedEvent?.Invoke(this, EventArgs.Empty);
            }

            // The next poll is set only now, so a slow handler never overlaps the next one.
            m_timer.Change(1000, Timeout.Infinite);
        }
    }
}
