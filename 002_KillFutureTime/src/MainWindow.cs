/*
 * Runs one maintenance job against a device over Ethernet or a serial port, and shows the result
 * in a small form. The constructor fills the serial list and preselects an adapter. Start hands
 * the job to a BackgroundWorker, and the job reads the user's choices on the UI thread. It then
 * connects, writes fixed values to parameters 405 and 450, sends an RTP command and restores those
 * parameters. Controls are disabled for the whole run and re-enabled through Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows.Forms;
using ComDLL.Device;
using log4net;
using log4net.Config;
using log4net.Layout;

namespace KillFutureTime
{
    public partial class MainWindow : Form
    {
        private readonly ILog Log;

        public MainWindow()
        {
            Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            InitializeComponent();
            // Index 1 selects "21063" from the designer's item list.
            cb_Port.SelectedIndex = 1;
            rb_Eth.Checked = true;

            List<COMPortInfo> ports = COMPortInfo.GetCOMPortsInfo();

            cb_USB.DisplayMember = "Description";
            cb_USB.Sorted = false;
            // With no serial ports, both radio buttons are disabled. Ethernet stays checked, so
            // only Ethernet can be used.
            if (ports.Count == 0)
            {
                rb_Eth.Enabled = false;
                rb_USB.Enabled = false;
                return;
            }
            cb_USB.Items.AddRange(ports.ToArray());
            cb_USB.SelectedIndex = 0;
            // Later matches overwrite earlier ones, so the last port whose description contains
            // "USB" ends up selected. If none matches, the first port stays selected.
            for(int i=0; i<ports.Count; i++)
            {
                if(ports[i].Description.Contains("USB"))
                {
                    cb_USB.SelectedIndex = i;
                }
            }
        }

        private void bu_Start_Click(object sender, EventArgs e)
        {
            // Moves the blocking job off the UI thread so the form keeps repainting while the
            // device works.
            backgroundWorker1.RunWorkerAsync();
        }

        private void startKillProcess()
        {
            string ip = "";
            ushort port = 21063;
            string comPort = "";
            bool useEth = true;

            // Invoke blocks until the delegate has run on the UI thread, so the locals are filled
            // before the connection code below reads them.
            this.Invoke(new Action(() =>
            {
                if (rb_Eth.Checked)
                {
                    ip = tb_IP.Text.Trim();
                    port = Convert.ToUInt16(cb_Port.SelectedItem);
                    useEth = true;
                }
                else
                {
                    comPort = (cb_USB.SelectedItem as COMPortInfo).Port;
                    useEth = false;
                }
                enableControls(false);
            }));


            IProtocolManager protocolManager;
            if (useEth)
            {
                // 21063 uses the overload without the leading 0x00 argument. The other listed
                // port, 21062, uses the overload with it.
                if (port == 21063)
                {
                    protocolManager = ConnectionManager.Instance.GetProtocolManager(ip, port);
                }
                else
                {
                    protocolManager = ConnectionManager.Instance.GetProtocolManager(0x00, ip, port);
                }
            }
            else
            {
                // Serial links use 115200 baud with even parity.
                protocolManager = ConnectionManager.Instance.GetProtocolManager(0x00, comPort, 115200, false, Parity.Even);
            }
            Device device = new Device(protocolManager);
            try
            {
                // This early return still passes through the outer finally, which calls
                // enableControls(true) again.
                if (!device.Connect(false))
                {
                    MessageBox.Show("Connection failed");
                    enableControls(true);
                    return;
                }
                // 30 * 60 * 1000 = 1,800,000 ms, which lets a long-running command finish without
                // a receive timeout.
                protocolManager.Connection.SetReceiveTimeout(30 * 60 * 1000); //30Minutes
                device.SetPassword(72555);
                // 405 and 450 are written to 0 before the command. Afterwards, also when a step
                // in between fails, 450 is written to 1 and 405 to 3. These are fixed values, not
                // values read back earlier.
                var par405 = device.Parameters.CreateParameterValue(405, 2);
                var par450 = device.Parameters.CreateParameterValue(450, 0);
                // Parameter 473 is read back first. It is written as 1 afterwards only if it read
                // 3 and the command returned without throwing.
                var par473 = device.Parameters.CreateParameterValue(473, 0);

                par405.Value = 0;
                device.WriteParameterValue(par405, 12000);
                string response;
                try
                {
                    par450.Value = 0;
                    device.WriteParameterValue(par450, 12000);

                    device.ReadParameterValue(par473);
                    bool set473 = false;
                    if (Convert.ToInt32(par473.Value) == 3)
                    {
                        set473 = true;
                        par473.Value = 0;
                    }

                    Log.InfoFormat("Start: DORBETEC.GLOBPPC_KillAllFutureTimes");
                    response = protocolManager.RtpProtocol.SendRtpCommand("DORBETEC.GLOBPPC_KillAllFutureTimes", 10000000);
                    Log.InfoFormat("Finish: DORBETEC.GLOBPPC_KillAllFutureTimes: " + response);

                    if (set473)
                    {
                        par473.Value = 1;
                        device.WriteParameterValue(par473, 12000);
                    }
                }
                finally
                {
                    // Runs when the command throws as well. The exception then reaches the outer
                    // catch, which logs it and disconnects.
                    par450.Value = 1;
                    device.WriteParameterValue(par450, 12000);

                    par405.Value = 3;
                    device.WriteParameterValue(par405, 12000);
                }

                // Only the success path reaches this point. The error path disconnects in the
                // catch block instead.
                bool disconnectSuccess = device.Disconnect();
                Log.Info("Disconnect: " + disconnectSuccess);
                MessageBox.Show("Successfull!\r\n(" + response + ")");
            }
            catch (Exception ex)
            {
                logExceptionStack(ex);
                MessageBox.Show(ex.Message);
                device.Disconnect();
            }
            finally
            {
                enableControls(true);
            }
        }

        /// <summary>
        /// Wrapping the changes in Invoke lets both the worker thread and the UI thread call this
        /// method.
        /// </summary>
        private void enableControls(bool enable)
        {
            this.Invoke(new Action(() =>
            {
                rb_Eth.Enabled = enable;
                rb_USB.Enabled = enable;
                cb_Port.Enabled = enable;
                tb_IP.Enabled = enable;

                cb_USB.Enabled = enable;

                bu_Start.Enabled = enable;
            }));
        }

        private void logExceptionStack(Exception e, int maxDepth = 10)
        {
            Log.Error("Exception:");
            int depth = 0;
            // The post-increment stops the loop after maxDepth entries. With the default of 10,
            // depth runs from 0 to 9, so at most 10 exceptions of the inner chain are logged.
            while (e != null && depth++ < maxDepth)
            {
                Log.Error(e.Message + "\n" + e.StackTrace);
                e = e.InnerException;
            }
        }

        /// <summary>
        /// Ignores the button's Checked value, so the handler runs on both checking and unchecking.
        /// </summary>
        private void rb_Eth_CheckedChanged(object sender, EventArgs e)
        {
            p_Eth.Visible = true;
            p_USB.Visible = false;
        }

        private void rb_USB_CheckedChanged(object sender, EventArgs e)
        {
            p_Eth.Visible = false;
            p_USB.Visible = true;
        }

        private void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            startKillProcess();
        }
    }
}
