using System;
using System.Collections.ObjectModel;
using System.Threading;
using Selmetra.Thermography.GigE;

namespace Selmetra.Thermography.IRAccess.Streaming
{
	/// <summary>
	/// The EngineManager class is used by the IR Clients to setup/maintain connections to the engine threads. 
	/// The engine devices are discovered by a listener thread that is created when the EngineManager is constructed or StartScanning() is called.  
	/// </summary>
	public class EngineManager
	{
		/// <summary>
		/// Created by CreateListenerThreads; stays null if the constructor's try block failed
		/// before that, so the finalizer and StopScanning would then throw on Join.
		/// </summary>
		Thread _listenerThread;
		private bool _stop = false;
		private GEVCamera _connectedDevice;
		private bool _cameraScanningActive = false;
		private Camera_Interface _engine;
		private bool _engineIsConnected = false;
		private GenICam_DiscoveryAgent _discoveryAgent;

		/// <summary>
		/// Event for IsConnectedChanged 
		/// </summary>
		public event System.EventHandler ConnectionChanged;

		/// <summary>
		/// Constructor of the EngineManager. Creates the discovery agent and starts the listener thread. 
		/// </summary>
		public EngineManager()
		{
			try
			{
				 _discoveryAgent = new GenICam_DiscoveryAgent();
				RegisterEngines();
			}
			catch
			{ }
		}


		/// <summary>
		/// Sets the stop flag, then waits for DiscoverLoop to notice it, which can take up to about
		/// 5.1 seconds because of the sleeps in each pass.
		/// </summary>
		~EngineManager()
		{
			_stop = true;
			_listenerThread.Join();
		}

		/// <summary>
		/// RegisterEngines is a private method that is used to start the listener thread that maintains a list of discovered engines.
		/// </summary>
		private void RegisterEngines()
		{
			try
			{
				CreateListenerThreads();
			}
			catch
			{ }
		}



		//! Creates listener threads if needed
		private void CreateListenerThreads()
		{
			_listenerThread = new System.Threading.Thread(DiscoverLoop);
			_stop = false;
			_listenerThread.Name = "GigE Discover Thread";
			_listenerThread.IsBackground = true;
			_listenerThread.Start();
			// Waits until the new thread is running before scanning is reported as active, so
			// CameraScanningActive never reads true ahead of the loop.
			while (!_listenerThread.IsAlive)
			{
				System.Threading.Thread.Sleep(50);
			}

			_cameraScanningActive = true;
		}



		/// <summary>
		/// Discover Loop is the loop that keeps the list of discovered devices up to date
		/// </summary>
		private void DiscoverLoop()
		{

			// Each pass refreshes the shared camera list, merges in manufacturer-matched devices,
			// then raises ConnectionChanged, once about every 5.1 seconds.
			while (!_stop)
			{

				AvailableGEVCameras.UpdateAvailableGEVCameras();
				var devices = GenICam_DiscoveryAgent.AvailableGenICamDevices;
				foreach (var d in GenICam_DiscoveryAgent.AvailableGenICamDevices.Values)
				{
					CheckIfNew(d);
				}
				System.Threading.Thread.Sleep(100);

				CheckConnectionStatus(null, null);

				System.Threading.Thread.Sleep(5000);

			}

		}


		private void CheckIfNew(GenICam_DiscoveredDevice device)
		{
			// Devices with no current IP or from another manufacturer are ignored; a known serial
			// updates its existing entry instead of adding a duplicate.
			if (device == null)
				return;

			if (IsSelmetraDevice(device.DiscoveryInfo.ManufacturerName, device.DiscoveryInfo.ModelName) && device.DiscoveryInfo.currentIP != null)
			{ // we found a selmetra engine so add it to the out list
				

				if(AvailableGEVCameras.cameraSerialExists(device.DiscoveryInfo.SerialNumber))
                {
					AvailableGEVCameras.UpdateCameraWithSerialExists(device);
                }
                else
                {
					GEVCamera tempCamera = new GEVCamera(device);
					AvailableGEVCameras.Add(tempCamera);
				}
				
			}
		}


		/// <summary>
		/// Only the manufacturer name is checked, and the match is case-sensitive; the model name
		/// is not used.
		/// </summary>
		private static bool IsSelmetraDevice(string manufactureName, string modelName)
		{
			if (manufactureName.Contains("Selmetra"))
				return true;

			return false;     
		}



		public Collection<GEVCamera> GetCurrentGevCameras()
		{

			// Returns a copy, so callers can enumerate it while the discovery thread changes the
			// shared list; a failure part way through yields only the cameras copied so far.
			Collection<GEVCamera> outList = new Collection<GEVCamera>();
			try
			{
				foreach (GEVCamera c in AvailableGEVCameras.Instance)
				{
					outList.Add(c);
				}
			}
			catch (Exception) { }

			return outList;
		}


		private void CheckConnectionStatus(object sender, System.EventArgs e)
		{
			// we disconnected so notify the UI
			if (_connectedDevice==null && AvailableGEVCameras.Instance.Count > 0 && ConnectionChanged != null)
			{
				ConnectionChanged(sender,e);
			}

		}


		public GEVCamera GetConnectedDevice()
		{
			return _connectedDevice;
		}


		/// <summary>
		/// Throws when no device is connected; check IsCameraConnected first.
		/// </summary>
		public string GetConnectedDeviceSerial()
		{
			return _connectedDevice.CameraSerial;
		}

		public bool IsCameraConnected()
		{
			return (_connectedDevice != null);
		}


		public bool CameraScanningActive
		{
			get { return _cameraScanningActive; }
		}


		/// <summary>
		/// Connect to a particular connect device. 
		/// </summary>
		/// <param name="connectDevice"></param>
		/// <returns></returns>
		public bool ConnectToDevice(GEVCamera connectDevice)
		{

			// Only records the selection; the engine is opened later by Engine or
			// OpenCameraConnection.
			_connectedDevice = connectDevice;

			return true;

		}


		/// <summary>
		/// For use by library users to connect to a device based on its CameraSerialNumber
		/// </summary>
		/// <param name="serialNumber"></param>
		/// <returns></returns>
		public bool ConnectToDevice(string serialNumber)
		{
			try
			{
				foreach (GEVCamera cam in AvailableGEVCameras.Instance)
				{
					if (cam.CameraSerial.Equals(serialNumber))
						return ConnectToDevice(cam);
				}
			}
			catch
			{ }

			return false;
		}


		public void StopScanning()
		{
			GenICam_DiscoveryAgent.StopThreads();
			// The agent's threads are stopped first so the final pass of DiscoverLoop sees no
			// further updates; the join waits at most 3 seconds and may return while the loop is
			// still sleeping.
			_stop = true;
			_listenerThread.Join(3000);
			_cameraScanningActive = false;
			CheckConnectionStatus(null, null);
		}


		public void StartScanning()
		{
			// _cameraScanningActive is reset by StopScanning, so after a stop this call starts
			// discovery and a new thread once the previous one has ended.
			if (!_cameraScanningActive)
			{
				if (!_listenerThread.IsAlive)
				{
					_discoveryAgent = new GenICam_DiscoveryAgent();
					 CreateListenerThreads();
				}
			}
		}


		/// <summary>
		/// Get the Engine, connected or not.  May return null.
		/// </summary>
		public Camera_Interface Engine
		{
			get
			{
				if (_engine == null)
				{

					GEVCamera device = null;
					// A single known camera is opened even if it was never selected; with two or
					// more, the selected device is used, and null is returned if none is selected.
					if (AvailableGEVCameras.Instance.Count == 1)
					{
						device = AvailableGEVCameras.Instance[0];
					}
					else if (_connectedDevice != null)
					{
	
						device = _connectedDevice;
					}
					if (device != null)
					{
						OpenCameraConnection(device);
					}
				}
				return _engine;
			}
		}

		public void OpenCameraConnection(GEVCamera device)
		{

			// Any previous engine is closed and every camera's IsConnected flag is cleared before
			// a new camera is opened.
			CloseCameraConnection();

			string deviceModel = device.Device.DiscoveryInfo.ModelName.ToLower();

			// Models with these name prefixes use the streaming engine; every other model falls
			// back to the SSDP-based engine.
			if (deviceModel.StartsWith("tix5") || deviceModel.StartsWith("ti4") || deviceModel.StartsWith("ti3") || deviceModel.StartsWith("ti2"))
			{
				StreamingCamera_Interface cam = new StreamingCamera_impl();
				if (cam.Open(device))
				{
					_engine = cam;
					_engine.EngineState = EngineState.ENGINE_CONNECTED_ETHERNET;
					device.IsConnected = true;

					_connectedDevice = device;

				}
			}
			else
			{
				var ssdpCamera = new SsdpDevice();
				ssdpCamera.CameraSerial = device.CameraSerial;
				ssdpCamera.CommChannel = CameraCommChannel.ETHERNET;
				ssdpCamera.Location = device.Device.DiscoveryInfo.DeviceIp;
				ssdpCamera.CameraHandle = IntPtr.Zero;

				PhantomCamera_Interface cam = new PhantomCamera_impl();
				if (cam.Open(ssdpCamera))
				{
					_engine = cam;
					_engine.EngineState = EngineState.ENGINE_CONNECTED_ETHERNET;
					device.IsConnected = true;

					_connectedDevice = device;
				}
			}
		}

		public bool IsEngineConnected()
		{
			return (_engine != null) && _engine.EngineState == EngineState.ENGINE_CONNECTED_ETHERNET;
		}

		public bool IsEnginePhantom()
		{
			return (_engine is PhantomCamera_Interface);
		}

		public void CloseCameraConnection()
		{
			if (_engine != null)
			{
				_engine.Close();
				_engine = null;
			}
			foreach (GEVCamera cam in AvailableGEVCameras.Instance)
				if (cam.IsConnected)
				{
					cam.IsConnected = false;
				}
			_connectedDevice = null;
		}

	}
}
