/*
 * Builds a sorted list of serial ports, each with a port name and a device description, for the
 * window's port picker. GetCOMPortsInfo first queries WMI for working Plug and Play devices whose
 * caption holds "(COM", and parses name and description from that caption. If the WMI path throws,
 * it discards whatever was collected and falls back to the bare names from
 * SerialPort.GetPortNames, which carry no description. Each failure path reports its error in a
 * message box.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Windows.Forms;

namespace KillFutureTime
{
    public class COMPortInfo : IComparable
    {
        private string port;
        public string Port { get { return port; } }

        private string description;

        /// <summary>
        /// Pads one-digit port numbers so that they sort by number, e.g. "COM3" becomes "COM03" and
        /// sorts before "COM10". Names of any other length are used unchanged.
        /// </summary>
        private string sortName { get { return port.Length==4?"COM0"+port.Substring(3,1):port; } }

        /// <summary>
        /// On the fallback path description stays null, so this yields e.g. "COM3 - ".
        /// </summary>
        public string Description { get { return port + " - " + description; } }

        public COMPortInfo() { }

        public static List<COMPortInfo> GetCOMPortsInfo()
        {
            List<COMPortInfo> comPortInfoList = new List<COMPortInfo>();

            if (!GetWmiCOMPortDescriptions(ref comPortInfoList))
            {
                // Clearing drops any entries the WMI pass added before it failed, so the fallback
                // never produces duplicates.
                comPortInfoList.Clear();
                GetStandardCOMPortNames(ref comPortInfoList);
            }

            return comPortInfoList;
        }
        private static bool GetStandardCOMPortNames(ref List<COMPortInfo> comPortInfoList)
        {
            bool success = true;
            try
            {
                // This list is not sorted, so the names keep the order in which GetPortNames
                // returns them.
                foreach (string port in SerialPort.GetPortNames())
                {
                    COMPortInfo ci = new COMPortInfo();
                    ci.port = port;
                    comPortInfoList.Add(ci);
                }
            }
            catch (Exception ex)
            {
                success = false;
                MessageBox.Show(String.Format("Unable to read COM-Port information. Message:\n{0}", ex.Message));
            }
            return success;
        }
        private static bool GetWmiCOMPortDescriptions(ref List<COMPortInfo> comPortInfoList)
        {
            bool success = true;

            try
            {
                ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
                ManagementScope connectionScope =
                    ProcessConnection.ConnectionScope(
                        Environment.MachineName,
                        options, @"\root\CIMV2");
                ObjectQuery objectQuery =
                    new ObjectQuery("SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");
                using (ManagementObjectSearcher comPortSearcher =
                    new ManagementObjectSearcher(connectionScope, objectQuery))
                using (ManagementObjectCollection comPorts = comPortSearcher.Get())
                {
                    string caption = null;
                    foreach (ManagementObject obj in comPorts)
                    {
                        if (obj != null)
                        {
                            object captionObj = obj["Caption"];
                            if (captionObj != null)
                            {
                                caption = captionObj.ToString();
                                if (caption.Contains("(COM"))
                                {
                                    COMPortInfo ci = new COMPortInfo();
                                    // Takes the last "(COM" group, e.g. "USB Serial Port (COM5)"
                                    // gives "COM5". The description is the text before it, "USB
                                    // Serial Port " with its trailing space.
                                    ci.port = caption.Substring(caption.LastIndexOf("(COM")).Replace("(", string.Empty).Replace(")", string.Empty);
                                    ci.description = caption.Substring(0, caption.LastIndexOf("(COM"));
                                    comPortInfoList.Add(ci);
                                }
                            }
                            obj.Dispose();
                        }
                    }
                }
                // Sorts through CompareTo, which compares the padded sortName values.
                comPortInfoList.Sort();
            }
            catch (Exception ex)
            {
                success = false;
                MessageBox.Show(String.Format("Error while reading WMI COM-Port descriptions. Message:\n{0}", ex.Message));
            }
            return success;
        }

        public int CompareTo(object o)
        {
            // An object of another type compares as equal, so it is left in no defined order.
            if (this.GetType() == o.GetType())
            {
                return this.sortName.CompareTo((o as COMPortInfo).sortName);
            }
            return 0;
        }
    }
}
