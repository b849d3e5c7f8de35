/*
 * Loads a sensor configuration from the config directory, adds a firewall rule and starts a
 * receiver whose events are routed by node name to the matching configured sensor. Sensors report
 * back through RaiseEvent, which forwards each event to OnModuleEvent subscribers with this module
 * as sender. A second Initialise after success does nothing, and Shutdown does nothing before a
 * successful Initialise. Shutdown releases only the receiver; sensors and their subscriptions stay
 * in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Module.Interface;
using Module.Valvoro.Core;

using Pridavan.Base.Core;
using Pridavan.Base.Logging;

namespace Module.Valvoro
{
	public class ValvoroModule : BaseDisposable, IEventModule
	{
		const string MODULE_ID = "{C24A3867-8F23-4711-B5B6-2BA293C84803}";
		const string MODULE_NAME = "Valvoro RLS & PIE Event Module";
		const string MODULE_DESC = "Module to receive RLS and PIE event strings";

		private bool m_initialised = false;
		private ValvoroReceiver m_receiver;

		private Action<IEventModule, ModuleEvent> m_onModuleEvent;
		public event Action<IEventModule, ModuleEvent> OnModuleEvent
		{
			add { m_onModuleEvent += value; }
			remove { m_onModuleEvent -= value; }
		}
		public string Identifier
		{
			get { return MODULE_ID; }
		}
		public string Name
		{
			get { return MODULE_NAME; }
		}
		public string Description
		{
			get { return MODULE_DESC; }
		}

		/// <summary>
		/// Configured sensors keyed by the node value that each incoming RedEvent.Node is matched
		/// against.
		/// </summary>
		private Dictionary<string, RedSensor> m_sensors;
		private RedConfig m_config;
		public void Initialise(Dictionary<string, object> settings)
		{
			if (m_initialised)
				return;

			try
			{
				// A missing ConfigDirectory key throws KeyNotFoundException, and a non-string
				// value becomes null and makes Path.Combine throw; both are wrapped by the catch
				// below. The RedConfig instance here only supplies the file name.
				string configFile = System.IO.Path.Combine(settings["ConfigDirectory"] as string, new RedConfig().ConfigFile);

				m_config = ModuleConfig.Load<RedConfig>(configFile);
				m_sensors = m_config.GetSensorDictionary();

				OpenFirewallPorts();

				NetAddress naddr = new NetAddress(m_config.BindIPAndPort);
				m_receiver = new ValvoroReceiver(naddr, m_config.Protocol);
				m_receiver.OnEvent += new Action<RedEvent>(m_receiver_OnEvent);

				foreach (RedSensor sensor in m_sensors.Values)
				{
					// The handler is attached before PingCheck runs, so anything the sensor raises
					// during that first check already reaches subscribers.
					sensor.OnRaiseEvent += new Action<ModuleEvent>(RaiseEvent);
					sensor.PingCheck(null, null);
				}

				// Set only after every step succeeds, so a failed Initialise can be called again.
				m_initialised = true;
			}
			catch (Exception e)
			{
				// A receiver started before the failure is released, so a retry can bind again.
				m_receiver = DisposeObject(m_receiver);
				throw new Exception("Failed to initialise Valvoro Module!", e);
			}
		}

		private void CreateTestConfig()
		{
		}

		private void m_receiver_OnEvent(RedEvent obj)
		{
			// Events are handled one at a time under the lock, and events from nodes absent from
			// the configuration are dropped.
			using (SyncRoot.Enter())
			{
				if (m_sensors.ContainsKey(obj.Node))
				{
					RedSensor sensor = m_sensors[obj.Node];
					sensor.ReceiveEvent(obj);
				}
			}
		}

		public void Shutdown()
		{
			if (!m_initialised)
				return;

			// Errors from Dispose are swallowed and the field is cleared either way. m_initialised
			// stays true, so a later Initialise returns without creating a new receiver.
			if (m_receiver != null)
			{
				try
				{
					m_receiver.Dispose();
				}
				catch
				{
					// swallow
				}
				finally
				{
					m_receiver = null;
				}
			}
		}

		public List<string> GetActions()
		{
			return new List<string>();
		}

		public List<string> GetEvents()
		{
			throw new NotImplementedException();
		}

		public bool HandleAction(ModuleAction action)
		{
			return false;
		}

		private void RaiseEvent(ModuleEvent evt)
		{
			if (m_onModuleEvent != null)
			{
				m_onModuleEvent(this, evt);
			}
		}

		private void OpenFirewallPorts()
		{
			try
			{
				string strPort = System.Text.RegularExpressions.Regex.Replace(m_config.BindIPAndPort, @"^[^:]+:(\d+)", "$1");

				int port;
				int.TryParse(strPort, out port);

				// Both firewall objects are created through their COM ProgIDs and used through the
				// interop interfaces below.
				NetFwTypeLib.INetFwRule firewallRule = (NetFwTypeLib.INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
				NetFwTypeLib.INetFwPolicy2 firewallPolicy = (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

				firewallRule.ApplicationName = RedInfo.ExecutablePath;
				firewallRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
				firewallRule.Description = "Valvoro Event Service Windows Firewall Rule";
				firewallRule.Enabled = true;
				firewallRule.InterfaceTypes = "All";
				firewallRule.Name = "Valvoro Event Service";

				// Looking a rule up by name throws when it is absent, so the catch adds it; a rule
				// already present under that name is kept unchanged.
				try
				{
					firewallPolicy.Rules.Item(firewallRule.Name);
				}
				catch
				{
					firewallPolicy.Rules.Add(firewallRule);
				}

			}
			catch (Exception e)
			{
				// Firewall failures are logged as a warning and do not stop initialisation.
				LOG.WARN("Failed to set windows firewall rule", e);
			}
		}

		protected override void Dispose(bool disposing)
		{
		}
	}
}
