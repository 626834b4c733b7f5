using log4net;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using ComDLL.Connection;
using ComDLL.ConnectionSettings;

namespace ComDLL.Device
{
	public sealed class ConnectionManager
	{
		#region Constructors

		private ConnectionManager()
		{
			this.mutex = new object();
			this.ComDevices = new Dictionary<string, Dictionary<byte, IProtocolManager>>();
			Log.Info("Created new ConnectionManager instance.");
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Manageable instance of <see cref="ConnectionManager"/>.
		/// </summary>
		/// <value>
		/// The instance.
		/// </value>
		public static ConnectionManager Instance
		{
			get
			{
				return instance;
			}
		}

		internal Dictionary<string, Dictionary<byte, IProtocolManager>> ComDevices = null;

		private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		private static readonly ConnectionManager instance = new ConnectionManager();
		private readonly object mutex;

		#endregion Properties

		#region Instance methods

		/// <summary>
		/// Returns an instance of <see cref="ProtocolManager"/> for serial connection.
		/// </summary>
		/// <param name="ussAddress">The uss address.</param>
		/// <param name="comPort">The com port.</param>
		/// <param name="baudRate">The baud rate.</param>
		/// <param name="xmodemEnabled">if set to <c>true</c> [xmodem enabled].</param>
		/// <param name="parity">The parity.</param>
		/// <returns></returns>
		public IProtocolManager GetProtocolManager(byte ussAddress, string comPort, int baudRate, bool xmodemEnabled, Parity parity)
		{
			lock (this.mutex)
			{
				// Keys are lowercase, so "COM3" and "com3" map to the same connection.
				comPort = comPort.ToLower();

				#region already existed com device

				// A new address on a known port reuses the existing ComConnection, so all
				// addresses on one port share one line. The new manager is always NormalOperation,
				// and baudRate, parity and xmodemEnabled are ignored.
				if (this.ComDevices.ContainsKey(comPort) && !this.ComDevices[comPort].ContainsKey(ussAddress))
				{
					var pm = new List<IProtocolManager>(this.ComDevices[comPort].Values);
					// Every manager on a port holds the same connection, so any entry will do. A
					// port's dictionary is created with one entry, so pm[0] exists.
					var connection = (ComConnection)pm[0].GetConnection();
					var newPm = new ProtocolManager(ussAddress, connection, OperationMode.NormalOperation);
					this.ComDevices[comPort].Add(ussAddress, newPm);
					return newPm;
				}
				// The port and address are both known, so the cached manager is returned and this
				// call's line settings are ignored.
				if (this.ComDevices.ContainsKey(comPort))
				{
					Log.WarnFormat("A connection manager to {0} was already created. Returning that instead of new one.", comPort);
					return this.ComDevices[comPort][ussAddress];
				}

				#endregion already existed com device

				#region not known device(com device)

				IProtocolManager result;
				if (xmodemEnabled)
				{
					// XModem forces no parity, 8 data bits and one stop bit, whatever parity is
					// passed.
					result = new ProtocolManager(ussAddress, new ComConnection(comPort, baudRate, Parity.None, 8, StopBits.One), OperationMode.XModem);
				}
				else
				{
					result = new ProtocolManager(ussAddress, new ComConnection(comPort, baudRate, parity, 8, StopBits.One), OperationMode.NormalOperation);
				}

				var pms = new Dictionary<byte, IProtocolManager>();
				pms.Add(ussAddress, result);
				this.ComDevices.Add(comPort, pms);
				return result;

				#endregion not known device(com device)
			}
		}

		/// <summary>
		/// Returns an instance of <see cref="ProtocolManager"/> for socket connection.
		/// </summary>
		/// <param name="ussAddress">The uss address.</param>
		/// <param name="ip">The ip.</param>
		/// <param name="port">The port.</param>
		/// <returns></returns>
		public IProtocolManager GetProtocolManager(byte ussAddress, string ip, ushort port)
		{
			// Socket managers are not cached, so each call opens its own connection.
			return new ProtocolManager(ussAddress, new SocketConnection(ip, port), OperationMode.NormalOperation);
		}

		/// <summary>
		/// Returns an instance of <see cref="ProtocolManager"/> for socket connection.
		/// </summary>
		/// <param name="ip">The ip address.</param>
		/// <param name="port">The port.</param>
		/// <returns></returns>
		public IProtocolManager GetProtocolManager(string ip, ushort port)
		{
			return new ProtocolManager(null, new SocketConnection(ip, port), OperationMode.NormalOperation);
		}

		public IProtocolManager GetProtocolManager(ConnectionSettingsBase connectionSettings)
		{
			if (connectionSettings is EthernetConnectionSettings)
			{
				var eth = connectionSettings as EthernetConnectionSettings;
				if (eth.UseUssProtocol)
				{
					return this.GetProtocolManager(eth.UssAddress, eth.IpAddress, eth.Port);
				}
				return this.GetProtocolManager(eth.IpAddress, eth.Port);
			}
			else if (connectionSettings is SerialConnectionSettings)
			{
				var serial = connectionSettings as SerialConnectionSettings;
				// Serial settings always request NormalOperation, never XModem.
				return this.GetProtocolManager(serial.UssAddress, serial.ComPort, serial.BaudRate, false, serial.Parity);
			}
			throw new NotImplementedException("Connection type is not implemented");
		}

		/// <summary>
		/// Called when [x modem started].
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="comPort">The com port.</param>
		internal void XModemStarted(IProtocolManager source, string comPort)
		{
			// Throws KeyNotFoundException if comPort is not a registered key. The source keeps the
			// line, and every other manager on the port drops it.
			List<IProtocolManager> list;
			lock (this.mutex)
			{
				list = new List<IProtocolManager>(this.ComDevices[comPort].Values);
			}
			list.Remove(source);

			// The cast throws InvalidCastException for any IProtocolManager that is not a
			// ProtocolManager.
			foreach (ProtocolManager oldPm in list)
			{
				oldPm.ClearConnection();
			}
		}

		/// <summary>
		/// Called when [x modem finished].
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="connection">The connection.</param>
		internal void XModemFinished(IProtocolManager source, ComConnection connection)
		{
			// The line goes back to the managers that dropped it when the transfer started.
			List<IProtocolManager> list;
			lock (this.mutex)
			{
				list = new List<IProtocolManager>(this.ComDevices[connection.PortName].Values);
			}
			list.Remove(source);

			foreach (ProtocolManager oldPm in list)
			{
				oldPm.SetConnection(connection);
			}
		}

		#endregion Instance methods
	}
}
