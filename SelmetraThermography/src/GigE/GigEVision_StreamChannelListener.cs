/*
 * Receives a camera's UDP stream on a socket bound to the host address and connected to the
 * camera, reassembles the datagrams into whole frames, and hands them out by event or by polling.
 * Three threads share work through two concurrent queues. The listener's receive callback pushes
 * raw datagrams into _packetDump. The builder parses them, groups payloads by block id until a
 * trailer's count is met, then pushes a CompleteFrame onto _completeFrames. The monitor pops those
 * and raises ImageReceived. GetSingleFrame reads the same frame queue as the monitor, so a frame
 * taken by one is never seen by the other, and the volatile stop flag ends the worker loops.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Threading.Tasks;
using Selmetra.Thermography.GigE.HID;
using static Selmetra.Thermography.GigE.GigEVision_Utils;

namespace Selmetra.Thermography.GigE {
	public class GigEVision_StreamChannelListener {
		/// <summary>
		/// Set by StopThread and read by the thread loops and the receive callback; volatile so
		/// each thread sees the change without locking.
		/// </summary>
		private volatile bool _stopRequested = false;

		// network parameters
		#region Properties
		public int GigEVision_ConnectedCamera_Port { get; set; }
		public string GigEVision_ConnectedCamera_IPAddress { get; set; }
		public string GigEVision_Host_IPAddress { get; set; }
		/// <summary>
		/// Written by the listener after Bind with the port the OS chose; it reads zero until then.
		/// </summary>
		public int ClientPort { get; set; }
		/// <summary>
		/// Local IPv4 address packed big-endian with the first octet in the top byte; set together
		/// with ClientPort.
		/// </summary>
		public UInt32 ClientIp { get; set; }
		/// <summary>
		/// Bound and connected by the listener method; the UdpClient wraps this same socket, and it
		/// is set to null once closed on shutdown.
		/// </summary>
		private Socket GigEVision_StreamChannel_ReceiveSocket { get; set; }

		#endregion

		/// <summary>
		/// frameIndex receives the frame's BlockId.
		/// </summary>
		public delegate void FrameReceivedEventHandler(object sender, UInt32 frameIndex, GigEVision_Utils.CompleteFrame frame);

		/// <summary>
		/// Raised on the frame-monitor thread, not the subscriber's thread, once for each frame the
		/// monitor dequeues.
		/// </summary>
		public event FrameReceivedEventHandler ImageReceived;

		Thread _listenerThread;
		Thread _builderThread;
		Thread _frameMonitorThread;
		/// <summary>
		/// Carries raw datagrams from the receive callbacks to the builder thread; ConcurrentQueue
		/// is unbounded, so it grows whenever building falls behind receiving.
		/// </summary>
		ConcurrentQueue<byte[]> _packetDump = new ConcurrentQueue<byte[]>();
		/// <summary>
		/// Filled by EnqueueBlock and drained by both the monitor thread and GetSingleFrame.
		/// </summary>
		ConcurrentQueue<CompleteFrame> _completeFrames = new ConcurrentQueue<CompleteFrame>();

		#region ctor
		public GigEVision_StreamChannelListener(string hostAddr, string cameraAddr, int cameraPort) {
			GigEVision_ConnectedCamera_Port = cameraPort;
			GigEVision_Host_IPAddress = hostAddr;
			GigEVision_ConnectedCamera_IPAddress = cameraAddr;
			// The endpoint properties are assigned above first because the listener thread reads
			// them as soon as it starts.
			CreateListenerThreads();
		}
		#endregion
		#region dtor
		~GigEVision_StreamChannelListener() {
			// Only raises the stop flag; it neither waits for the threads nor closes any socket.
			StopThread();
		}
		#endregion
		#region stopthread
		public void StopThread() {
			// Cooperative stop that returns at once; each loop exits at its next flag check, and
			// the listener may first finish a 600 ms sleep.
			_stopRequested = true;
		}
		#endregion

		/// <summary>
		/// Polls _completeFrames up to 50 times with no wait between attempts, returning the first
		/// frame whose Frame is non-null, or default(CompleteFrame) with a null Frame if the queue
		/// stayed empty.
		/// </summary>
		public CompleteFrame GetSingleFrame() {
			CompleteFrame cf = default(CompleteFrame);
			int attempt = 50;
			while (attempt > 0) {
				// A failed TryDequeue sets cf to default, so the null check below also covers an
				// empty queue.
				_completeFrames.TryDequeue(out cf);
				attempt--;
				if (cf.Frame != null) {
					return cf;
				}
			}
			return cf;
		}

		/// <summary>
		/// Raises the stop flag, waits 1 ms, then discards every queued datagram and frame; it
		/// returns true in every path, and the threads are not joined but end on their own at their
		/// next flag check.
		/// </summary>
		public bool CloseConnection() {
			StopThread();
			System.Threading.Thread.Sleep(1);
			byte[] array;
			CompleteFrame item;
			while (_packetDump.Count > 0) {
				_packetDump.TryDequeue(out array);
			}
			while (_completeFrames.Count > 0) {
				_completeFrames.TryDequeue(out item);
			}
			return true;
		}

		#region listener
		/// <summary>
		/// Starts the listener (highest priority), builder (above normal) and monitor threads in
		/// that order, spinning in 1 ms sleeps until each reports IsAlive; any exception is
		/// swallowed, so a failure leaves the later threads unstarted.
		/// </summary>
		private void CreateListenerThreads() {
			try {
				_listenerThread = new Thread(() => StartListening_Async());
				_listenerThread.Name = "GigEVision.GigEVision_StreamChannelListener.ListenerThread(" + GigEVision_ConnectedCamera_IPAddress + ")";
				_listenerThread.Priority = ThreadPriority.Highest;
				_listenerThread.Start();
				while (!_listenerThread.IsAlive) {
					System.Threading.Thread.Sleep(1);
				}

				_builderThread = new Thread(() => StartBuilding_Async());
				_builderThread.Name = "GigEVision_BuilderThread(" + GigEVision_ConnectedCamera_IPAddress + ")";
				_builderThread.Priority = ThreadPriority.AboveNormal;
				_builderThread.Start();
				while (!_builderThread.IsAlive) {
					System.Threading.Thread.Sleep(1);
				}

				_frameMonitorThread = new Thread(() => StartFrameMonitoring_Async());
				_frameMonitorThread.Name = "GigEVision_FrameMonitorThread(" + GigEVision_ConnectedCamera_IPAddress + ")";
				_frameMonitorThread.Start();
				while (!_frameMonitorThread.IsAlive) {
					System.Threading.Thread.Sleep(1);
				}
			} catch (System.Exception) {
			}
		}
		#endregion

		/// <summary>
		/// Completion handler for BeginReceive: it takes the finished datagram, drains whatever the
		/// socket already holds with synchronous Receive, and re-arms. Available &gt; 0 means
		/// Receive returns without waiting. Errors are swallowed and the receive is re-armed unless
		/// stop was requested, so one failed read does not end the chain.
		/// </summary>
		public void udp_AsyncCallback(IAsyncResult ar) {
			System.Net.IPEndPoint tempE = null;
			try {
				// Raises the priority of whichever pool thread is running this callback.
				System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Highest;

				// Each BeginReceive must be matched by one EndReceive to obtain its datagram.
				byte[] receiveBytes = _receivingUdpClient.EndReceive(ar, ref tempE);
				_packetDump.Enqueue(receiveBytes);
				while (!_stopRequested && _receivingUdpClient.Available > 0) {
					receiveBytes = _receivingUdpClient.Receive(ref tempE);
					_packetDump.Enqueue(receiveBytes);
				}
			} catch {
			}
			if (!_stopRequested) {
				// Re-arming is the only thing that keeps datagrams flowing; once the flag is set
				// no further receive is posted.
				_receivingUdpClient.BeginReceive(new AsyncCallback(udp_AsyncCallback), null);
			}
		}

		/// <summary>
		/// Single-datagram variant with no drain loop and no try/catch around EndReceive; it
		/// re-arms with udp_AsyncCallback, so the following receives go through the draining
		/// handler.
		/// </summary>
		public void udp_AsyncCallback_safe(IAsyncResult ar) {
			System.Net.IPEndPoint tempE = null;
			byte[] receiveBytes = _receivingUdpClient.EndReceive(ar, ref tempE);
			_packetDump.Enqueue(receiveBytes);
			if (!_stopRequested) {
				_receivingUdpClient.BeginReceive(new AsyncCallback(udp_AsyncCallback), null);
			}
		}

		private bool HandlePacket(byte[] receiveBytes) {
			// Queues the datagram for the builder and always returns true.
			_packetDump.Enqueue(receiveBytes);
			return true;
		}

		/// <summary>
		/// Same socket setup as StartListening_Async but with a 65535-byte buffer. Instead of the
		/// callback chain it runs sixteen concurrent ReceiveAsync loops, and the first loop closes
		/// the client and socket after it sees the stop flag.
		/// </summary>
		private	void StartListening_Async_test() {
			System.Threading.Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
			GigEVision_StreamChannel_ReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			try {
				// Port 0 lets the OS choose the local port, which is read back below into
				// ClientPort.
				IPEndPoint e = new IPEndPoint(IPAddress.Parse(GigEVision_Host_IPAddress), 0);
				IPEndPoint v = new IPEndPoint(IPAddress.Parse(GigEVision_ConnectedCamera_IPAddress), GigEVision_ConnectedCamera_Port);

				GigEVision_StreamChannel_ReceiveSocket.Bind(e);
				// Connecting a UDP socket sets its default destination and makes the OS deliver
				// only datagrams sent from the camera endpoint.
				GigEVision_StreamChannel_ReceiveSocket.Connect(v);

				_receivingUdpClient = new System.Net.Sockets.UdpClient();
				_receivingUdpClient.Client = GigEVision_StreamChannel_ReceiveSocket;
				_receivingUdpClient.Client.ReceiveTimeout = 5000;
				_receivingUdpClient.Client.ReceiveBufferSize = 65535;		// Max size of UDP datagram.
				_receivingUdpClient.DontFragment = true;

				IPEndPoint localEp = (IPEndPoint)_receivingUdpClient.Client.LocalEndPoint;
				int localPort = localEp.Port;
				byte[] localIP = localEp.Address.GetAddressBytes();
				// Packs the four address bytes big-endian: bytes 1, 2, 3, 4 give 0x01020304.
				UInt32 localIP_32 = 0;
				localIP_32 += (UInt32)localIP[0] << (3 * 8);
				localIP_32 += (UInt32)localIP[(int)1] << (2 * 8);
				localIP_32 += (UInt32)localIP[(int)2] << (1 * 8);
				localIP_32 += (UInt32)localIP[(int)3];

				ClientIp = localIP_32;
				ClientPort = localPort;

				if (GigEVision_StreamChannel_ReceiveSocket.RemoteEndPoint != null) {
					string remoteEndPoint = GigEVision_StreamChannel_ReceiveSocket.RemoteEndPoint.ToString();
				}
				if (GigEVision_StreamChannel_ReceiveSocket.LocalEndPoint != null) {
					string localEndPoint = GigEVision_StreamChannel_ReceiveSocket.LocalEndPoint.ToString();
				}

				{   // Listen for packets straight into a queue.
					// The flag is checked only after a datagram arrives, so with no traffic this
					// loop keeps waiting in ReceiveAsync.
					Task.Run(async () => {
						while (!_stopRequested) {
							UdpReceiveResult result = await _receivingUdpClient.ReceiveAsync();
							_packetDump.Enqueue(result.Buffer);
						}
						if (_receivingUdpClient != null) {
							try {
								_receivingUdpClient.Close();
							} catch {
							}
						}
						if (GigEVision_StreamChannel_ReceiveSocket != null) {
							try {
								GigEVision_StreamChannel_ReceiveSocket.Close();
								GigEVision_StreamChannel_ReceiveSocket = null;
							} catch {
							}
						}
					});

					// That first task apparently isn't getting packets fast enough so we
					// split it out into a few other parallel tasks.
					for (int i = 0; i < 15; i++) {
						// All sixteen loops share one UdpClient and one queue, so datagrams can
						// land in _packetDump out of wire order; the builders key payloads by
						// packet id and tolerate that.
						Task.Run(async () => {
							while (!_stopRequested) {
								UdpReceiveResult result = await _receivingUdpClient.ReceiveAsync();
								_packetDump.Enqueue(result.Buffer);
							}
						});
					}
				}
				// The fixed kickstart datagram goes to the camera endpoint on the first three
				// iterations, 600 ms apart; after that the loop only idles until stop, and send
				// errors are ignored.
				int heartbeats = 3;
				while (!_stopRequested) {
					if (heartbeats > 0) {
						heartbeats--;
						try {
							byte[] kickstartPacket = new byte[] {
							0x42, 0x01, 0x00, 0x80, 0x00, 0x04, 0x00, 0x01, 0x00, 0x00, 0x0a, 0x00
						};
							_receivingUdpClient.Client.SendTo(kickstartPacket, 0, kickstartPacket.Length, SocketFlags.None, v);

						} catch {
						}

					}
					System.Threading.Thread.Sleep(600);
				}
			} catch (System.Exception) {
				return;
			} finally {
				Socket tmp = GigEVision_StreamChannel_ReceiveSocket;
			}
		}

		/// <summary>
		/// Callback-based listener matching StartListening_Async step for step except for its
		/// 65535-byte receive buffer.
		/// </summary>
		private void StartListening_Pete() {
			GigEVision_StreamChannel_ReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			try {
				IPEndPoint e = new IPEndPoint(IPAddress.Parse(GigEVision_Host_IPAddress), 0);
				IPEndPoint v = new IPEndPoint(IPAddress.Parse(GigEVision_ConnectedCamera_IPAddress), GigEVision_ConnectedCamera_Port);

				GigEVision_StreamChannel_ReceiveSocket.Bind(e);
				GigEVision_StreamChannel_ReceiveSocket.Connect(v);

				_receivingUdpClient = new System.Net.Sockets.UdpClient();
				_receivingUdpClient.Client = GigEVision_StreamChannel_ReceiveSocket;
				_receivingUdpClient.Client.ReceiveTimeout = 5000;
				_receivingUdpClient.Client.ReceiveBufferSize = 65535;
				_receivingUdpClient.DontFragment = true;

				IPEndPoint localEp = (IPEndPoint)_receivingUdpClient.Client.LocalEndPoint;
				int localPort = localEp.Port;
				byte[] localIP = localEp.Address.GetAddressBytes();
				UInt32 localIP_32 = 0;
				localIP_32 += (UInt32)localIP[0] << (3 * 8);
				localIP_32 += (UInt32)localIP[(int)1] << (2 * 8);
				localIP_32 += (UInt32)localIP[(int)2] << (1 * 8);
				localIP_32 += (UInt32)localIP[(int)3];

				ClientIp = localIP_32;
				ClientPort = localPort;

				if (GigEVision_StreamChannel_ReceiveSocket.RemoteEndPoint != null) {
					string remoteEndPoint = GigEVision_StreamChannel_ReceiveSocket.RemoteEndPoint.ToString();
				}
				if (GigEVision_StreamChannel_ReceiveSocket.LocalEndPoint != null) {
					string localEndPoint = GigEVision_StreamChannel_ReceiveSocket.LocalEndPoint.ToString();
				}

				{   // Listen for packets straight into a queue.
					_receivingUdpClient.BeginReceive(new AsyncCallback(udp_AsyncCallback), this);
				}
				int heartbeats = 3;
				while (!_stopRequested) {
					if (heartbeats > 0) {
						heartbeats--;
						try {
							byte[] kickstartPacket = new byte[] {
							0x42, 0x01, 0x00, 0x80, 0x00, 0x04, 0x00, 0x01, 0x00, 0x00, 0x0a, 0x00
						};
							_receivingUdpClient.Client.SendTo(kickstartPacket, 0, kickstartPacket.Length, SocketFlags.None, v);

						} catch {
						}

					}
					System.Threading.Thread.Sleep(600);
				}

				if (_receivingUdpClient != null) {
					try {
						_receivingUdpClient.Close();
					} catch {
					}
				}
				if (GigEVision_StreamChannel_ReceiveSocket != null) {
					try {
						GigEVision_StreamChannel_ReceiveSocket.Close();
						GigEVision_StreamChannel_ReceiveSocket = null;
					} catch {
					}
				}
			} catch (System.Exception) {
				return;
			} finally {
				Socket tmp = GigEVision_StreamChannel_ReceiveSocket;
			}
		}
		UdpClient _receivingUdpClient;
		/// <summary>
		/// Listener thread body: it opens the stream socket, publishes ClientIp and ClientPort, and
		/// starts the receive callback chain. It then sends the kickstart datagram three times and
		/// sleeps in 600 ms steps until stopped. On stop it closes the client and the socket.
		/// </summary>
		private void StartListening_Async() {
			GigEVision_StreamChannel_ReceiveSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

			try {
				IPEndPoint e = new IPEndPoint(IPAddress.Parse(GigEVision_Host_IPAddress), 0);
				IPEndPoint v = new IPEndPoint(IPAddress.Parse(GigEVision_ConnectedCamera_IPAddress), GigEVision_ConnectedCamera_Port);

				GigEVision_StreamChannel_ReceiveSocket.Bind(e);
				GigEVision_StreamChannel_ReceiveSocket.Connect(v);

				_receivingUdpClient = new System.Net.Sockets.UdpClient();
				_receivingUdpClient.Client = GigEVision_StreamChannel_ReceiveSocket;
				// ReceiveTimeout governs only synchronous Receive, which the callback calls just
				// while data is Available.
				_receivingUdpClient.Client.ReceiveTimeout = 5000;
				// A 6144000-byte kernel buffer gives the OS room to hold datagram bursts that
				// arrive between one callback completing and the next receive being posted.
				_receivingUdpClient.Client.ReceiveBufferSize = 6144000;
				_receivingUdpClient.DontFragment = true;

				IPEndPoint localEp = (IPEndPoint)_receivingUdpClient.Client.LocalEndPoint;
				int localPort = localEp.Port;
				byte[] localIP = localEp.Address.GetAddressBytes();
				UInt32 localIP_32 = 0;
				localIP_32 += (UInt32)localIP[0] << (3 * 8);
				localIP_32 += (UInt32)localIP[(int)1] << (2 * 8);
				localIP_32 += (UInt32)localIP[(int)2] << (1 * 8);
				localIP_32 += (UInt32)localIP[(int)3];

				ClientIp = localIP_32;
				ClientPort = localPort;

				if (GigEVision_StreamChannel_ReceiveSocket.RemoteEndPoint != null) {
					string remoteEndPoint = GigEVision_StreamChannel_ReceiveSocket.RemoteEndPoint.ToString();
				}
				if (GigEVision_StreamChannel_ReceiveSocket.LocalEndPoint != null) {
					string localEndPoint = GigEVision_StreamChannel_ReceiveSocket.LocalEndPoint.ToString();
				}

				{   // Listen for packets straight into a queue.
					// One BeginReceive is outstanding at a time; each completion posts the next
					// one from udp_AsyncCallback.
					_receivingUdpClient.BeginReceive(new AsyncCallback(udp_AsyncCallback), this);
				}
				int heartbeats = 3;
				while (!_stopRequested) {
					if (heartbeats > 0) {
						heartbeats--;
						try {
							byte[] kickstartPacket = new byte[] {
							0x42, 0x01, 0x00, 0x80, 0x00, 0x04, 0x00, 0x01, 0x00, 0x00, 0x0a, 0x00
						};
							_receivingUdpClient.Client.SendTo(kickstartPacket, 0, kickstartPacket.Length, SocketFlags.None, v);

						} catch {
						}

					}
					System.Threading.Thread.Sleep(600);
				}

				// Reached only after stop is requested; closing makes any pending receive complete
				// with an error, which the callback swallows and does not re-arm because the flag
				// is set.
				if (_receivingUdpClient != null) {
					try {
						_receivingUdpClient.Close();
					} catch {
					}
				}
				if (GigEVision_StreamChannel_ReceiveSocket != null) {
					try {
						GigEVision_StreamChannel_ReceiveSocket.Close();
						GigEVision_StreamChannel_ReceiveSocket = null;
					} catch {
					}
				}
			} catch (System.Exception) {
				return;
			} finally {
				Socket tmp = GigEVision_StreamChannel_ReceiveSocket;
			}
		}

		#region FrameMonitor
		/// <summary>
		/// Monitor thread body: it pops frames and invokes ImageReceived synchronously, so a slow
		/// subscriber delays every later frame while _completeFrames grows. With no subscriber the
		/// dequeued frame is dropped, and an empty queue just yields.
		/// </summary>
		private void StartFrameMonitoring_Async() {
			while (!_stopRequested) {
				CompleteFrame complete_frame;
				if (_completeFrames.TryDequeue(out complete_frame)) {
					// Display image.
					FrameReceivedEventHandler handler = ImageReceived;
					if (handler != null) {
						handler(this, complete_frame.BlockId, complete_frame);
					} else {
						System.Threading.Thread.Sleep(1);
					}
				} else {
					Thread.Yield();
				}
			}
		}
		#endregion

		/// <summary>
		/// Drains the packet queue without assembling anything, restarting a stopwatch at the
		/// counts 0, 26000, 52000 and so on.
		/// </summary>
		private void StartBuilding_Async_testing() {
			try {
				int counter = 0;
				byte[] pkt;

				System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();

				while (!_stopRequested) {
					if (_packetDump.TryDequeue(out pkt)) {
						if ((counter++ % 26000) == 0) {
							watch.Stop();
							watch = System.Diagnostics.Stopwatch.StartNew();
						}
					}
				}
			} catch {
			}
		}

		/// <summary>
		/// Builder thread body with two slots: inProgress holds the newest block id and
		/// currentFrameInfo the one before it, so late payloads of the previous block can still
		/// finish it. A leader or payload whose id matches neither slot shifts inProgress into
		/// currentFrameInfo, dropping what that slot held, and opens a fresh inProgress. In
		/// inProgress only a trailer checks completeness. In currentFrameInfo a payload checks too,
		/// so a frame whose trailer beat its last payload completes once shifted.
		/// </summary>
		private void StartBuilding_Async() {
			System.Threading.Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;

			IncompleteFrame inProgress = new IncompleteFrame {
				PacketsExpected = 0,
				BlockId = 0,
				packets = new Dictionary<UInt32, byte[]>()
			};

			// With 0xffff here and 0 in inProgress, a first packet carrying either id is filed
			// into that slot instead of opening a new one.
			IncompleteFrame currentFrameInfo = new IncompleteFrame {
				PacketsExpected = 0,
				BlockId = 0xffff,
				packets = new Dictionary<UInt32, byte[]>()
			};


			// One tick is 100 ns, far below the 1 ms sleeps used elsewhere, so the idle wait stays
			// short.
			TimeSpan delay = new TimeSpan(1);
			long ticks = (long)System.Environment.TickCount;   // in milliseconds

			try {
				byte[] receiveBytes;
				while (!_stopRequested) {
					if (_packetDump.TryDequeue(out receiveBytes)) {
						if ((receiveBytes == null) || (receiveBytes.Length == 0)) {
							// Ignore bogus packets.
							continue;
						}
						// A null parse result is skipped without touching either slot.
						object pkt = STREAMING_PACKET.FromBytes_static(receiveBytes, true);
						if (pkt != null) {
							STREAMING_PACKET packet = (STREAMING_PACKET)pkt;
							if (packet.PacketFormat == STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_LEADER_FORMAT) {
								// Only an id unknown to both slots shifts them; a repeated leader
								// for a block already held changes nothing.
								if (packet.BlockId != currentFrameInfo.BlockId && packet.BlockId != inProgress.BlockId) {
									currentFrameInfo = inProgress;
									inProgress = new IncompleteFrame {
										PacketsExpected = 0,
										BlockId = packet.BlockId,
										packets = new Dictionary<uint, byte[]>()
									};
								}
							} else if (packet.PacketFormat == STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_TRAILER_FORMAT) {
								if (packet.BlockId == inProgress.BlockId) {
									// Payload ids run 1..N and the trailer carries N+1, so a
									// trailer with PacketId 5 sets 4; the UInt16 cast keeps only
									// the low 16 bits.
									inProgress.PacketsExpected = (UInt16)(packet.PacketId - 1);
									// The nonzero guard keeps a trailer with PacketId 1, which
									// yields 0, from completing an empty frame.
									if (inProgress.PacketsExpected > 0 && inProgress.PacketsExpected == inProgress.packets.Count) {
										EnqueueBlock(ref inProgress, DateTime.Now);
										// Clear all to wait for the next data leader.
										inProgress = new IncompleteFrame {
											PacketsExpected = 0,
											BlockId = 0,
											packets = new Dictionary<uint, byte[]>()
										};
										// Both slots are reset to block id 0 here, so once the
										// newest block completes, the older one can no longer be
										// finished.
										currentFrameInfo = new IncompleteFrame {
											PacketsExpected = 0,
											BlockId = 0,
											packets = new Dictionary<uint, byte[]>()
										};
									}
								} else if (packet.BlockId == currentFrameInfo.BlockId) {
									currentFrameInfo.PacketsExpected = (UInt16)(packet.PacketId - 1);
									if (currentFrameInfo.PacketsExpected > 0 && currentFrameInfo.PacketsExpected == currentFrameInfo.packets.Count) {
										EnqueueBlock(ref currentFrameInfo, DateTime.Now);
										// Clear all to wait for the next data leader.
										currentFrameInfo = new IncompleteFrame {
											PacketsExpected = 0,
											BlockId = 0,
											packets = new Dictionary<uint, byte[]>()
										};
									}
								}
							} else if (packet.PacketFormat == STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_PAYLOAD_FORMAT_GENERIC) {
								// Payloads shift slots just like leaders, so a block whose leader
								// was lost still gets a slot.
								if (packet.BlockId != currentFrameInfo.BlockId && packet.BlockId != inProgress.BlockId) {
									currentFrameInfo = inProgress;
									inProgress = new IncompleteFrame {
										PacketsExpected = 0,
										BlockId = packet.BlockId,
										packets = new Dictionary<uint, byte[]>()
									};
								}
								if (packet.BlockId == inProgress.BlockId) {
									// Indexer assignment means a duplicate packet id overwrites
									// its entry instead of raising the count.
									inProgress.packets[packet.PacketId] = packet.Data;
								} else if (packet.BlockId == currentFrameInfo.BlockId) {
									currentFrameInfo.packets[packet.PacketId] = packet.Data;
									// Completion is checked here because a late payload can be the
									// last one missing after the trailer has already set the
									// count.
									if (currentFrameInfo.PacketsExpected > 0 && currentFrameInfo.PacketsExpected == currentFrameInfo.packets.Count) {
										EnqueueBlock(ref currentFrameInfo, DateTime.Now);
										// Clear all to wait for the next data leader.
										currentFrameInfo = new IncompleteFrame {
											PacketsExpected = 0,
											BlockId = 0,
											packets = new Dictionary<uint, byte[]>()
										};
									}
								}
							}
						}
					} else if (_packetDump.Count == 0) {
						System.Threading.Thread.Sleep(delay);
					}
				}
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Alternative builder with the same two-slot routing. It does not skip null or empty
		/// datagrams before parsing, lets a zero count reach EnqueueBlock, and yields instead of
		/// sleeping when idle.
		/// </summary>
		private void StartBuilding_Async_fixupFromPreviousFrame() {
			IncompleteFrame inProgress = new IncompleteFrame {
				PacketsExpected = 0,
				BlockId = 0,
				packets = new Dictionary<UInt32, byte[]>()
			};

			IncompleteFrame currentFrameInfo = new IncompleteFrame {
				PacketsExpected = 0,
				BlockId = 0xffff,
				packets = new Dictionary<UInt32, byte[]>()
			};

			long ticks = (long)System.Environment.TickCount;   // in milliseconds

			byte[] receiveBytes;
			try {
				while (!_stopRequested) {
					if (_packetDump.TryDequeue(out receiveBytes)) {
						object pkt = STREAMING_PACKET.FromBytes_static(receiveBytes, true);
						if (pkt != null) {
							STREAMING_PACKET packet = (STREAMING_PACKET)pkt;
							if (packet.PacketFormat == STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_LEADER_FORMAT) {
								if (packet.BlockId != currentFrameInfo.BlockId && packet.BlockId != inProgress.BlockId) {
									currentFrameInfo = inProgress;
									// inProgress keeps its packets dictionary; only its block id
									// is replaced with the new one.
									inProgress.BlockId = packet.BlockId;
								}
							} else if (packet.PacketFormat == STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_TRAILER_FORMAT) {
								if (packet.BlockId == inProgress.BlockId) {
									inProgress.PacketsExpected = (UInt16)(packet.PacketId - 1);
									// Without a nonzero guard a zero count reaches EnqueueBlock,
									// which rejects it and queues nothing.
									if (inProgress.PacketsExpected == inProgress.packets.Count) {
										EnqueueBlock(ref inProgress, DateTime.Now);
									}
								} else if (packet.BlockId == currentFrameInfo.BlockId) {
									currentFrameInfo.PacketsExpected = (UInt16)(packet.PacketId - 1);
									if (currentFrameInfo.PacketsExpected == currentFrameInfo.packets.Count) {
										EnqueueBlock(ref currentFrameInfo, DateTime.Now);
									}
								}
							} else if (packet.PacketFormat == STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_PAYLOAD_FORMAT_GENERIC) {
								if (packet.BlockId != currentFrameInfo.BlockId && packet.BlockId != inProgress.BlockId) {
									currentFrameInfo = inProgress;
									inProgress.BlockId = packet.BlockId;
								}

								if (packet.BlockId == inProgress.BlockId) {
									inProgress.packets[packet.PacketId] = packet.Data;
								} else if (packet.BlockId == currentFrameInfo.BlockId) {
									currentFrameInfo.packets[packet.PacketId] = packet.Data;
									if (currentFrameInfo.PacketsExpected == currentFrameInfo.packets.Count) {
										EnqueueBlock(ref currentFrameInfo, DateTime.Now);
									}
								}
							}
						}
					} else if (_packetDump.Count == 0) {
						System.Threading.Thread.Yield();
					}
				}
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Builder like StartBuilding_Async, except completed slots are not replaced with fresh
		/// ones: EnqueueBlock zeroes their id and count but leaves their dictionary. The trailer
		/// checks lack the nonzero guard that the late-payload check keeps, and it idles with 1 ms
		/// sleeps.
		/// </summary>
		private void StartBuilding_Async_NOLOSS() {
			IncompleteFrame inProgress = new IncompleteFrame {
				PacketsExpected = 0,
				BlockId = 0,
				packets = new Dictionary<UInt32, byte[]>()
			};

			IncompleteFrame currentFrameInfo = new IncompleteFrame {
				PacketsExpected = 0,
				BlockId = 0xffff,
				packets = new Dictionary<UInt32, byte[]>()
			};

			long ticks = (long)System.Environment.TickCount;	
			byte[] receiveBytes;
			try {
				while (!_stopRequested) {
					if (_packetDump.TryDequeue(out receiveBytes)) {
						if ((receiveBytes == null) || (receiveBytes.Length == 0)) {
							// Ignore bogus packets.
							continue;
						}
						object pkt = STREAMING_PACKET.FromBytes_static(receiveBytes, true);
						if (pkt != null) {
							STREAMING_PACKET packet = (STREAMING_PACKET)pkt;
							if (packet.PacketFormat == STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_LEADER_FORMAT) {
								if (packet.BlockId != currentFrameInfo.BlockId && packet.BlockId != inProgress.BlockId) {
									currentFrameInfo = inProgress;
									inProgress = new IncompleteFrame {
										PacketsExpected = 0,
										BlockId = packet.BlockId,
										packets = new Dictionary<UInt32, byte[]>()
									};
								}
							} else if (packet.PacketFormat == STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_TRAILER_FORMAT) {
								if (packet.BlockId == inProgress.BlockId) {
									inProgress.PacketsExpected = (UInt16)(packet.PacketId - 1);
									if (inProgress.PacketsExpected == inProgress.packets.Count) {
										EnqueueBlock(ref inProgress, DateTime.Now);
									}
								} else if (packet.BlockId == currentFrameInfo.BlockId) {
									currentFrameInfo.PacketsExpected = (UInt16)(packet.PacketId - 1);
									if (currentFrameInfo.PacketsExpected == currentFrameInfo.packets.Count) {
										EnqueueBlock(ref currentFrameInfo, DateTime.Now);
									}
								}
							} else if (packet.PacketFormat == STREAMING_PACKET.GEV_STREAM_PACKET_FORMAT.DATA_PAYLOAD_FORMAT_GENERIC) {
								if (packet.BlockId != currentFrameInfo.BlockId && packet.BlockId != inProgress.BlockId) {
									currentFrameInfo = inProgress;
									inProgress = new IncompleteFrame {
										PacketsExpected = 0,
										BlockId = packet.BlockId,
										packets = new Dictionary<UInt32, byte[]>()
									};
								}

								if (packet.BlockId == inProgress.BlockId) {
									inProgress.packets[packet.PacketId] = packet.Data;
								} else if (packet.BlockId == currentFrameInfo.BlockId) {
									currentFrameInfo.packets[packet.PacketId] = packet.Data;
									if (currentFrameInfo.PacketsExpected == currentFrameInfo.packets.Count && currentFrameInfo.PacketsExpected != 0) {
										EnqueueBlock(ref currentFrameInfo, DateTime.Now);
									}
								}
							}
						}
					} else if (_packetDump.Count == 0) {
						System.Threading.Thread.Sleep(1);
					}
				}
			} catch (Exception) {
			}
		}

		#region EnqueueBlock
		/// <summary>
		/// Joins the payloads for ids 1..PacketsExpected in id order into one array, stamps it with
		/// the block id and the given time, and queues it. It then clears the caller's BlockId and
		/// PacketsExpected through ref. It returns false without queuing if the count is zero or
		/// any id in range is missing, since the lookup throws and is caught. Example: a count of 3
		/// with payloads of 1000, 1000 and 400 bytes yields a 2400-byte frame.
		/// </summary>
		bool EnqueueBlock(ref IncompleteFrame frame, DateTime timestamp) {
			if (frame.PacketsExpected == 0)
				return false;
			try {
				List<byte> _frame = new List<byte>();
				for (uint i = 0; i < frame.PacketsExpected; i++) {
					_frame.AddRange(frame.packets[i + 1]);      // payload packet ids start at 1
				}

				CompleteFrame cf = new CompleteFrame() {
					BlockId = frame.BlockId,
					TimeStamp = timestamp,
					Frame = _frame.ToArray()
				};

				_completeFrames.Enqueue(cf);
				// The packets dictionary is left untouched; only the id and the count are cleared.
				frame.BlockId = 0;
				frame.PacketsExpected = 0;

				return true;
			} catch {
			}

			return false;
		}
		#endregion
	}
}
