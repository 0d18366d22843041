/*
 * Classifies the host's UDP NAT behaviour by exchanging STUN Binding Requests with a STUN server
 * and the alternate address it reports. NetworkConnectionFirewallCheck must run first: it sends
 * one plain request, decodes the public mapping and the alternate server address, and stores them
 * with a preliminary NAT type in the caller's CheckData. NetworkConnectionCheck then reads those
 * stored values and walks a fixed tree of change-request probes to pick a finer NAT type. That
 * tree can add and then remove a temporary port mapping through an external program. Both methods
 * report through a NetworkConnectionCheckResponse and write the NAT type back into CheckData.
 */
using com.pelvitia.mc.tool.common;
using com.pelvitia.mc.tool.core;
using System;
using System.Text;

namespace com.pelvitia.mc.tool.network
{
	public class NetworkConnection
	{
		/// <summary> 1970年1月1日0時0分0秒 </summary>
		private static DateTime Jan1st1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Set to the caller's object at the start of each check; every value this class derives is
		/// written into it, so the caller sees the updates after the call returns.
		/// </summary>
		private CheckData checkData;

		public NetworkConnection()
		{

		}

		/// <summary>
		/// CURRENT時間取得
		/// </summary>
		public static ulong CurrentTimeMillis()
		{
			return (ulong)(DateTime.UtcNow - Jan1st1970).TotalMilliseconds;
		}

		/// <summary>
		/// STUNメッセージ作成
		/// </summary>
		public byte[] GenerateMessage()
		{
			// 28 bytes: a 20-byte STUN header plus one 8-byte attribute. Bytes 24–27, the
			// attribute value, are left zero here and each caller fills them with change flags.
			byte[] buffer = new byte[28];

			ulong time = CurrentTimeMillis();
			var rnd = new Random();
			// Next() returns a non-negative int, so the top bit of byte 16 is always 0.
			int randomN = rnd.Next();

			// 0x0001 is the STUN Binding Request type.
			buffer[0] = 0x00; // Message Type
			buffer[1] = 0x01; // Message Type
			// The message length counts only the bytes after the 20-byte header: the 4-byte
			// attribute header plus its 4-byte value, 8 in all.
			buffer[2] = 0x00; // Length
			buffer[3] = 0x08; // Length
			// Fixed STUN magic cookie 0x2112A442; callers also reuse bytes 4–7 as the XOR key when
			// decoding mapped addresses from the reply.
			buffer[4] = 0x21; // Magic Cookie
			buffer[5] = 0x12; // Magic Cookie
			buffer[6] = 0xa4; // Magic Cookie
			buffer[7] = 0x42; // Magic Cookie
			// Bytes 8–19 form the 12-byte transaction ID: the millisecond time as 8 big-endian
			// bytes, then the random int as 4 big-endian bytes. For example, a time of
			// 0x0102030405 gives bytes 8–15 of 00 00 00 01 02 03 04 05.
			buffer[8] = (byte)((0xFF00000000000000L & time) >> 56); // Transaction ID
			buffer[9] = (byte)((0xFF000000000000L & time) >> 48); // Transaction ID
			buffer[10] = (byte)((0xFF0000000000L & time) >> 40); // Transaction ID
			buffer[11] = (byte)((0xFF00000000L & time) >> 32); // Transaction ID
			buffer[12] = (byte)((0xFF000000L & time) >> 24); // Transaction ID
			buffer[13] = (byte)((0xFF0000L & time) >> 16); // Transaction ID
			buffer[14] = (byte)((0xFF00L & time) >> 8); // Transaction ID
			buffer[15] = (byte)(0xFFL & time); // Transaction ID
			buffer[16] = (byte)((0xFF000000L & randomN) >> 24); // Transaction ID
			buffer[17] = (byte)((0xFF0000L & randomN) >> 16); // Transaction ID
			buffer[18] = (byte)((0xFF00L & randomN) >> 8); // Transaction ID
			buffer[19] = (byte)(0xFFL & randomN); // Transaction ID
			// Type 0x0003 with a 4-byte value is the STUN CHANGE-REQUEST attribute; byte 27 of
			// that value carries the flags 0x04 (change IP) and 0x02 (change port).
			buffer[20] = 0x00; // Attribute Type
			buffer[21] = 0x03; // Attribute Type
			buffer[22] = 0x00; // Length
			buffer[23] = 0x04; // Length

			return buffer;
		}

		/// <summary>
		/// NetworkConnection Firewall check
		/// </summary>
		public NetworkConnectionCheckResponse NetworkConnectionFirewallCheck(CheckData checkData, int localPortA)
		{
			LogManager.Log("NetworkConnectionFirewallCheck() IN");

			this.checkData = checkData;
			NetworkConnectionCheckResponse NetworkConnectionCheckRes = new NetworkConnectionCheckResponse();
			//NATType
			//0:不明 1:Firewall
			//2:EI 3:ADM 4:APM
			//5:ADF 6:APF 7:Server1受信不可
			//8:Server2受信不可 9:予備 10:予備
			//11:予備 12:予備 13:予備
			NetworkConnectionCheckRes.ResultCode = Const.EXITCODE_SUCCESS;
			// Stays UNDEFINED unless the reply shows no translation or no reply arrives; UNDEFINED
			// is what lets NetworkConnectionCheck go on to its probes.
			NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_UNDEFINED;

			// Written back to CheckData when no valid reply is decoded: an empty address and port
			// -1.
			var WANAddress = string.Empty;
			int WANPort = -1;

			string serverHostName = "stun.service.example";
			int port = Const.STUN_SEND_PORT_X;
			int localPort = localPortA;

			ConnectionManager connectionManager = new ConnectionManager();
			byte[] responseData = null;

			try
			{
				//①Server1へ転送要求(送信元ポートを変えて送る)	Server1受信(IP&Port)
				byte[] message = GenerateMessage();
				// An all-zero value sets no change flags, so the server answers from the same
				// address and port it was reached on.
				message[24] = 0x00; // Attribute Type
				message[25] = 0x00; // Attribute Type
				message[26] = 0x00; // Length
				message[27] = 0x00; // Length

				LogManager.Log("SendAndReceive start Sever1, ChangeIP:off, ChangePort:off, LocalPortA:" + localPortA.ToString());
				// A null result means nothing arrived within the send and receive timeouts and the
				// retry count.
				responseData = connectionManager.SendAndReceiveUdpClient(serverHostName, port, localPort, message, Const.UDP_SEND_TIMEOUT, Const.UDP_RECEIVE_TIMEOUT, Const.RETRY_COUNT_NAT);

				if (responseData != null)
				{
					LogManager.Log("SendAndReceive packet received");
					// The decoding below reads fixed offsets up to 67, so only a reply of exactly
					// the expected length is parsed; any other length sets the error code and
					// leaves NATType UNDEFINED.
					if (responseData.Length == Const.STUN_BINDING_RESPONSE_LENGTH)
					{
						bool isTransactionIDGetReceive = true;
						// Compares the 12 transaction ID bytes, indexes 8 through 19, against the
						// request.
						for (int i = 8; i < 20; i++)
						{
							if (message[i] != responseData[i])
							{
								isTransactionIDGetReceive = false;
								break;
							}
						}
						// A mismatch only sets the error code; decoding still continues below, so
						// CheckData is filled from this reply as well.
						if (!isTransactionIDGetReceive)
						{
							LogManager.Log("TransactionID invalid.");
							NetworkConnectionCheckRes.ResultCode = Const.EXITCODE_ERRORFIREWALLUPDBLOCKCHECK;
						}
						// Bytes 50–51 hold a big-endian port. Putting the high byte at index 1 and
						// the low byte at index 0 makes BitConverter.ToInt32 return it on a
						// little-endian machine: 0x1F,0x90 gives 0x1F90 = 8080.
						byte[] portData = new byte[4];

						portData[1] = responseData[50];
						portData[0] = responseData[51];

						this.checkData.ChangePort = BitConverter.ToInt32(portData, 0);

						// Bytes 52–55 give the alternate server's IPv4 address in dotted form;
						// NetworkConnectionCheck later sends its third probe to ChangeIP and
						// ChangePort.
						byte[] ipData = new byte[4];

						ipData[0] = responseData[52];
						ipData[1] = responseData[53];
						ipData[2] = responseData[54];
						ipData[3] = responseData[55];

						this.checkData.ChangeIP = ipData[0].ToString() + "." + ipData[1].ToString() + "." + ipData[2].ToString() + "." + ipData[3].ToString();

						// The mapped port at bytes 62–63 is XOR-ed with the cookie bytes 0x21
						// 0x12, so 0x3E 0x82 decodes to 0x1F 0x90, which is port 8080. The ^= also
						// overwrites those bytes of responseData in place.
						byte[] xorPortData = new byte[4];
						xorPortData[1] = responseData[62] ^= message[4];
						xorPortData[0] = responseData[63] ^= message[5];

						WANPort = BitConverter.ToInt32(xorPortData, 0);

						// The mapped IPv4 address at bytes 64–67 is XOR-ed byte by byte with the
						// whole cookie 0x2112A442.
						byte[] xorIpData = new byte[4];

						xorIpData[0] = responseData[64] ^= message[4];
						xorIpData[1] = responseData[65] ^= message[5];
						xorIpData[2] = responseData[66] ^= message[6];
						xorIpData[3] = responseData[67] ^= message[7];

						WANAddress = xorIpData[0].ToString() + "." + xorIpData[1].ToString() + "." + xorIpData[2].ToString() + "." + xorIpData[3].ToString();

						// The public address and port match the local NetworkIP and bound port
						// only when nothing translates them; NAT_TYPE_NOTHING then makes
						// NetworkConnectionCheck return at once.
						if (WANAddress == this.checkData.NetworkIP && WANPort == localPort)
						{
							NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_NOTHING;
						}
					}
					else
					{
						LogManager.Log("Receive data invalid.");
						NetworkConnectionCheckRes.ResultCode = Const.EXITCODE_ERRORFIREWALLUPDBLOCKCHECK;
					}
				}
				else
				{
					LogManager.Log("SendAndReceive packet not received");
					// No reply at all is classed as UDP blocked, which also stops
					// NetworkConnectionCheck before it sends any probe.
					NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_UPD_BLOCK;
				}
			}
			catch (Exception e)
			{
				LogManager.Log("firewall check error");
				LogManager.Log(e.ToString());
				// An exception keeps whatever NATType was set before it, UNDEFINED unless a branch
				// changed it, and flags the result code.
				NetworkConnectionCheckRes.ResultCode = Const.EXITCODE_ERRORFIREWALLUPDBLOCKCHECK;
			}

			// Written back on every path, failures included, so a later NetworkConnectionCheck
			// always sees this call's outcome.
			this.checkData.NATType = NetworkConnectionCheckRes.NATType;
			this.checkData.WANIP = WANAddress;
			this.checkData.WANPort = WANPort;

			LogManager.Log("ResuletCode:" + NetworkConnectionCheckRes.ResultCode);
			LogManager.Log("NATType:" + NetworkConnectionCheckRes.NATType);
			LogManager.Log("NetworkConnectionFirewallCheck() OUT");

			return NetworkConnectionCheckRes;
		}

		/// <summary>
		/// NetworkConnection check
		/// </summary>
		public NetworkConnectionCheckResponse NetworkConnectionCheck(CheckData checkData, int localPortA, int localPortB)
		{
			LogManager.Log("NetworkConnectionCheck() IN");

			this.checkData = checkData;
			NetworkConnectionCheckResponse NetworkConnectionCheckRes = new NetworkConnectionCheckResponse();
			//NATType
			//0:不明 1:Firewall
			//2:EI 3:ADM 4:APM
			//5:ADF 6:APF 7:Server1受信不可
			//8:Server2受信不可
			//9:PortForward失敗	10:SComp送信不可
			//11:SComp受信不可 12:SComp不整合
			//13:Port受信不可	14:PortForward送信不可
			NetworkConnectionCheckRes.ResultCode = Const.EXITCODE_SUCCESS;

			// Uses the type stored by NetworkConnectionFirewallCheck. With no NAT or with UDP
			// blocked there is nothing to classify, so that type is returned with a success code
			// and no packets are sent.
			if (this.checkData.NATType == Const.NAT_TYPE_NOTHING || this.checkData.NATType == Const.NAT_TYPE_UPD_BLOCK)
			{
				NetworkConnectionCheckRes.NATType = this.checkData.NATType;
				return NetworkConnectionCheckRes;
			}

			string serverHostName = "stun.service.example";
			int port = Const.STUN_SEND_PORT_X;
			// Port A is the source port for every probe until the port-forwarding step switches to
			// port B.
			int localPort = localPortA;

			ConnectionManager connectionManager = new ConnectionManager();
			byte[] responseData = null;

			try
			{
				//②	Server1へ転送要求(送信元ポートを変えて送る)	Server1受信(IP&Port)
				byte[] message = GenerateMessage();
				message[24] = 0x00; // Attribute Type
				message[25] = 0x00; // Attribute Type
				message[26] = 0x00; // Length
				// Flags 0x06 ask the server to reply from another IP and another port; a reply to
				// this probe gives NAT_TYPE_FULL.
				message[27] = 0x06; // Length

				LogManager.Log("SendAndReceive start Sever1, ChangeIP:on, ChangePort:on, LocalPortA:" + localPortA.ToString());
				responseData = connectionManager.SendAndReceiveUdpClient(serverHostName, port, localPort, message, Const.UDP_SEND_TIMEOUT, Const.UDP_RECEIVE_TIMEOUT, Const.RETRY_COUNT_NAT);

				if (responseData != null)
				{
					LogManager.Log("SendAndReceive packet received");
					NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_FULL;
				}
				else
				{
					LogManager.Log("SendAndReceive packet not received");

					//ポート指定方法のみ 3:ADM 
					message = GenerateMessage();
					message[24] = 0x00; // Attribute Type
					message[25] = 0x00; // Attribute Type
					message[26] = 0x00; // Length
					// Flags 0x02 ask for a reply from the same IP but another port; a reply gives
					// NAT_TYPE_LIMITATION.
					message[27] = 0x02; // Length

					LogManager.Log("SendAndReceive start Sever1, ChangeIP:off, ChangePort:on, LocalPortA:" + localPortA.ToString());
					responseData = connectionManager.SendAndReceiveUdpClient(serverHostName, port, localPort, message, Const.UDP_SEND_TIMEOUT, Const.UDP_RECEIVE_TIMEOUT, Const.RETRY_COUNT_NAT);

					if (responseData != null)
					{
						LogManager.Log("SendAndReceive packet received");
						NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_LIMITATION;
					}
					else
					{
						LogManager.Log("SendAndReceive packet not received");

						//指定なし。 4:APM
						message = GenerateMessage();
						message[24] = 0x00; // Attribute Type
						message[25] = 0x00; // Attribute Type
						message[26] = 0x00; // Length
						message[27] = 0x00; // Length

						// The third probe goes, without flags, to the alternate address stored by
						// NetworkConnectionFirewallCheck, so that call must already have filled
						// ChangeIP and ChangePort.
						serverHostName = this.checkData.ChangeIP;
						port = this.checkData.ChangePort;

						LogManager.Log("SendAndReceive start Sever2, ChangeIP:off, ChangePort:off, LocalPortA");
						responseData = connectionManager.SendAndReceiveUdpClient(serverHostName, port, localPort, message, Const.UDP_SEND_TIMEOUT, Const.UDP_RECEIVE_TIMEOUT, Const.RETRY_COUNT_NAT);

						if (responseData != null)
						{
							LogManager.Log("SendAndReceive packet received");

							// Decoded as in NetworkConnectionFirewallCheck: the port is XOR-ed
							// with 0x2112 and the address with 0x2112A442.
							byte[] xorPortData = new byte[4];
							xorPortData[1] = responseData[62] ^= message[4];
							xorPortData[0] = responseData[63] ^= message[5];

							int serverPort = BitConverter.ToInt32(xorPortData, 0);

							byte[] xorIpData = new byte[4];

							xorIpData[0] = responseData[64] ^= message[4];
							xorIpData[1] = responseData[65] ^= message[5];
							xorIpData[2] = responseData[66] ^= message[6];
							xorIpData[3] = responseData[67] ^= message[7];

							string serverAddress = xorIpData[0].ToString() + "." + xorIpData[1].ToString() + "." + xorIpData[2].ToString() + "." + xorIpData[3].ToString();

							// If the public address and port are the same towards both servers,
							// the mapping does not depend on the destination and the type is
							// NAT_TYPE_PORT_LIMITATION. A different mapping leads to the
							// port-forwarding test.
							if (this.checkData.WANIP == serverAddress
								&& this.checkData.WANPort == serverPort)
							{
								NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_PORT_LIMITATION;
							}
							else
							{
								//④	Server2受信
								StringBuilder fileArguments = new StringBuilder();
								// Arguments for the external program named by
								// Const.UPNP_FILE_NAME: add a UDP mapping for port B towards this
								// host's NetworkIP, followed by Const.PORT_STRING.
								fileArguments.AppendFormat("dum add {0} UDP ", localPortB);
								fileArguments.AppendFormat("{0}", this.checkData.NetworkIP);
								fileArguments.AppendFormat(" {0}", Const.PORT_STRING);
								LogManager.Log(fileArguments.ToString());

								int result = 1;
								FileManager fileManager = new FileManager();
								// A zero result counts as success; any other value gives
								// NAT_TYPE_SYMMETRIC without further probes.
								result = fileManager.ProcessCaller(Const.UPNP_FILE_NAME, fileArguments.ToString());

								if (result != 0)
								{
									LogManager.Log("Error on port-forwarding");
									NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_SYMMETRIC;
								}
								else
								{
									LogManager.Log("Success on port-forwarding");
									message = GenerateMessage();
									message[24] = 0x00; // Attribute Type
									message[25] = 0x00; // Attribute Type
									message[26] = 0x00; // Length
									message[27] = 0x00; // Length

									serverHostName = "stun.service.example";
									port = Const.STUN_SEND_PORT_X;
									// With the mapping in place, a plain request from port B to
									// the primary server checks that port B gets a reply at all;
									// no reply gives NAT_TYPE_SYMMETRIC.
									localPort = localPortB;

									LogManager.Log("SendAndReceive start Sever1, ChangeIP:off, ChangePort:off, LocalPortB:" + localPortB.ToString());
									responseData = connectionManager.SendAndReceiveUdpClient(serverHostName, port, localPort, message, Const.UDP_SEND_TIMEOUT, Const.UDP_RECEIVE_TIMEOUT, Const.RETRY_COUNT_NAT);

									if (responseData != null)
									{
										LogManager.Log("SendAndReceive packet received");
										//⑤b	Server1へ転送要求(送信元ポートを変えて送る)	Server1受信(IP&Port)

										message = GenerateMessage();
										message[24] = 0x00; // Attribute Type
										message[25] = 0x00; // Attribute Type
										message[26] = 0x00; // Length
										message[27] = 0x06; // Length

										LogManager.Log("SendAndReceive start Sever1, ChangeIP:on, ChangePort:on, LocalPortB:" + localPortB.ToString());
										// A change-IP-and-port request from port B follows: a
										// reply gives SYMMETRIC_INTERNET and no reply gives
										// SYMMETRIC_HOME.
										responseData = connectionManager.SendAndReceiveUdpClient(serverHostName, port, localPort, message, Const.UDP_SEND_TIMEOUT, Const.UDP_RECEIVE_TIMEOUT, Const.RETRY_COUNT_NAT);

										if (responseData != null)
										{
											LogManager.Log("SendAndReceive packet received");
											NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_SYMMETRIC_INTERNET;
										}
										else
										{
											LogManager.Log("SendAndReceive packet not received");
											NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_SYMMETRIC_HOME;
										}
									}
									else
									{
										LogManager.Log("SendAndReceive packet not received");
										NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_SYMMETRIC;
									}
								}
								//Port Forward情報登録解除
								result = 1;
								// Removal runs whether or not the add succeeded, reusing the
								// builder after Clear; a failure here is only logged.
								fileArguments.Clear();
								fileArguments.AppendFormat("dum remove {0} UDP {1}", localPortB, Const.PORT_STRING);
								LogManager.Log(fileArguments.ToString());
								result = fileManager.ProcessCaller(Const.UPNP_FILE_NAME, fileArguments.ToString());

								if (result != 0)
								{
									LogManager.Log("Error on port-forwarding removing");
									LogManager.Log(result.ToString()); //エラー時もNATType変更はしない
								}
								else
								{
									LogManager.Log("Succeed port-forwarding removing");
								}
							}
						}
						else
						{
							LogManager.Log("SendAndReceive packet not received");
							// No reply from the alternate server gives NAT_TYPE_UNKNOWN.
							NetworkConnectionCheckRes.NATType = Const.NAT_TYPE_UNKNOWN;
						}
					}
				}
			}
			catch (Exception e)
			{
				LogManager.Log("NetworkConnectionCheck check error");
				LogManager.Log(e.ToString());
				// On an exception NATType keeps the last value a branch set, or 0 if none did,
				// since this method never initialises it.
				NetworkConnectionCheckRes.ResultCode = Const.EXITCODE_ERRORFIREWALLUPDBLOCKCHECK;
			}

			// Only NATType is written back; WANIP, WANPort, ChangeIP and ChangePort keep the
			// values from NetworkConnectionFirewallCheck.
			this.checkData.NATType = NetworkConnectionCheckRes.NATType;

			LogManager.Log("ResuletCode:" + NetworkConnectionCheckRes.ResultCode);
			LogManager.Log("NATType:" + NetworkConnectionCheckRes.NATType);
			LogManager.Log("NetworkConnectionCheck() OUT");

			return NetworkConnectionCheckRes;
		}

	}
}
