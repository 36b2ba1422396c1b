/*
 * Sets up a direct UDP match between two players by endpoint. Start picks a local port, either
 * from GameManager or the first free UDP port, then asks a STUN server on that port for the public
 * address and fills the text fields. The host and join buttons check the fields, start a UPnP port
 * mapping in the background and set a start flag. Update copies the log into the UI and loads the
 * host or join scene once mapping has finished. F7 loads a spectator scene from the fields. AddLog
 * and Update both lock the log list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Open.Nat;
using System.Net.NetworkInformation;
using LumiSoft.Net.STUN.Client;

namespace Footsies
{
    public class MatchMakingController : MonoBehaviour
    {
        [SerializeField] Button startHostButton;
        [SerializeField] Button joinHostButton;
        [SerializeField] InputField myPublicIPText;
        [SerializeField] InputField myPublicPortText;
        [SerializeField] InputField myPortInputField;
        [SerializeField] InputField opponentIPInputField;
        [SerializeField] InputField opponentPortInputField;
        [SerializeField] Button cancelButton;
        [SerializeField] Text logText;

        /// <summary>
        /// Bound to the local port in CheckConnectionWithStunServer with address reuse on; the STUN
        /// query goes through its socket.
        /// </summary>
        private UdpClient udpClient;

        private List<string> logTextList = new List<string>();
        private IPEndPoint MyIPEndPoint = new IPEndPoint(0, 0);
        private IPEndPoint OpponentIPEndPoint = new IPEndPoint(0, 0);

        private bool isStartP1 = false;
        private bool isStartP2 = false;
        /// <summary>
        /// Set when CreatePortMapping finishes, whether the mapping succeeded, failed or was
        /// skipped for a same-address peer; Update waits on it.
        /// </summary>
        private bool isPortMappingCompleted = false;

        private int localPort = 7000;
        private IPAddress publicIP = IPAddress.Any;
        /// <summary>
        /// Defaults to 7000 and is replaced by the STUN result; it is the external port requested
        /// in the UPnP mapping.
        /// </summary>
        private int publicPort = 7000;

        private void Start()
        {
            // Reuses the port from an earlier endpoint when GameManager has one, otherwise probes
            // for a free one.
            if (Singleton<GameManager>.Instance.MyLocalIPEndPoint != null)
            {
                localPort = Singleton<GameManager>.Instance.MyLocalIPEndPoint.Port;
            }
            else
            {
                localPort = GetFirstFreeUDPPort();
            }
            myPortInputField.text = localPort.ToString();

            // Must run after the port field is filled, because it parses that field to bind the
            // socket.
            CheckConnectionWithStunServer();

            if (Singleton<GameManager>.Instance.OpponentIPEndPoint != null)
            {
                opponentIPInputField.text = Singleton<GameManager>.Instance.OpponentIPEndPoint.Address.ToString();
                opponentPortInputField.text = Singleton<GameManager>.Instance.OpponentIPEndPoint.Port.ToString();
            }

            logText.text = string.Empty;

            joinHostButton.onClick.AddListener(OnStartP2);
            cancelButton.onClick.AddListener(OnCancel);
            startHostButton.onClick.AddListener(OnStartP1);
        }

        private void Update()
        {
            lock (logTextList)
            {
                logText.text = string.Join("\n", logTextList);
            }

            // The start flag may be set before or after mapping finishes; either way, the scene
            // load waits until both hold.
            if (isPortMappingCompleted)
            {
                if (isStartP1)
                {
                    Singleton<GameManager>.Instance.LoadOnlineVsHostScene(MyIPEndPoint, OpponentIPEndPoint);
                }
                else if (isStartP2)
                {
                    Singleton<GameManager>.Instance.LoadOnlineVsJoinScene(MyIPEndPoint, OpponentIPEndPoint);
                }
            }

            // F7 builds the endpoints straight from the fields, with no CheckInputField call and
            // no port mapping.
            if(Input.GetKeyDown(KeyCode.F7))
            {
                MyIPEndPoint = new IPEndPoint(IPAddress.Parse(myPublicIPText.text), localPort);
                OpponentIPEndPoint = new IPEndPoint(IPAddress.Parse(opponentIPInputField.text), int.Parse(opponentPortInputField.text));
                Singleton<GameManager>.Instance.LoadOnlineVsSpectatorScene(MyIPEndPoint, OpponentIPEndPoint);
            }
        }

        /// <summary>
        /// Runs without being awaited, so the button handlers return at once and Update learns of
        /// completion only through isPortMappingCompleted. When both sides have the same public
        /// address, they are treated as on one local network and UPnP is skipped. Otherwise it
        /// searches up to 3 s for a UPnP device and maps UDP localPort to publicPort. Any failure,
        /// including the timeout, is logged and still marks mapping as completed.
        /// </summary>
        private async void CreatePortMapping()
        {
            isPortMappingCompleted = false;

            MyIPEndPoint = new IPEndPoint(IPAddress.Parse(myPublicIPText.text), localPort);
            OpponentIPEndPoint = new IPEndPoint(IPAddress.Parse(opponentIPInputField.text), int.Parse(opponentPortInputField.text));

            if (MyIPEndPoint.Address.ToString() == OpponentIPEndPoint.Address.ToString())
            {
                // in a local network
                isPortMappingCompleted = true;
                return;
            }

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(3000 /*3s*/);

            try
            {
                // discover NAT device
                var discoverer = new NatDiscoverer();
                var device = await discoverer.DiscoverDeviceAsync(PortMapper.Upnp, cancellationTokenSource);

                // create port mapping
                Mapping mapping = new Mapping(Protocol.Udp, localPort, publicPort, "Footsies");
                // The library may change the mapping's public port while creating it; comparing
                // the value before and after detects and logs that.
                int oldPublicPort = mapping.PublicPort;
                await device.CreatePortMapAsync(mapping);
                if (oldPublicPort != mapping.PublicPort)
                {
                    AddLog("Public port changed to " + mapping.PublicPort);
                }
            }
            catch (Exception exception)
            {
                AddLog("ERROR: " + exception.Message);
            }
            isPortMappingCompleted = true;
        }

        /// <summary>
        /// Checks only that the fields parse. Port ranges are not checked, and the IP checks work
        /// because TryParse leaves the address null on failure.
        /// </summary>
        private bool CheckInputField()
        {
            int port = 0;
            if (!int.TryParse(myPortInputField.text, out port))
            {
                AddLog("Invalid My Port: " + myPortInputField.text);
                return false;
            }
            // Empty when STUN got no answer; the user can type the public IP in.
            IPAddress.TryParse(myPublicIPText.text, out IPAddress myIP);
            if (myIP == null)
            {
                AddLog("Invalid My Public IP: " + myPublicIPText.text);
                return false;
            }
            IPAddress.TryParse(opponentIPInputField.text, out IPAddress ip);
            if (ip == null)
            {
                AddLog("Invalid Opponent IP: " + opponentIPInputField.text);
                return false;
            }

            port = 0;
            if (!int.TryParse(opponentPortInputField.text, out port))
            {
                AddLog("Invalid Opponent Port: " + opponentPortInputField.text);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Binds the UDP client to any address on the port from the field, then queries STUN
        /// through that same socket, so the reported public endpoint belongs to that port. A
        /// UdpBlocked result only logs and leaves the public fields as they were. Any other result
        /// writes the public address and port into publicIP, publicPort and the fields.
        /// </summary>
        private bool CheckConnectionWithStunServer()
        {
            MyIPEndPoint = new IPEndPoint(System.Net.IPAddress.Any, Int32.Parse(myPortInputField.text));
            udpClient = new UdpClient();
            // Address reuse lets another socket bind the same local port later.
            udpClient.ExclusiveAddressUse = false;
            udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udpClient.Client.Bind(MyIPEndPoint);

            STUN_Result result = STUN_Client.Query("stun.l.google.com", 19302, udpClient.Client);

            if (result.NetType == STUN_NetType.UdpBlocked)
            {
                AddLog("ERROR: UDP blocked. Cannot get public ip/port");
                return false;
            }
            else
            {
                AddLog("STUN connection result: " + result.NetType);
                // Public IP/port, here you send/received data
                IPEndPoint publicEndPoint = result.PublicEndPoint;

                publicIP = publicEndPoint.Address;
                publicPort = publicEndPoint.Port;

                myPublicIPText.text = publicIP.ToString();
                myPublicPortText.text = publicPort.ToString();

                return true;
            }
        }

        /// <summary>
        /// Host button: goes ahead only when the fields parse, then disables itself so the host
        /// flow is not started twice.
        /// </summary>
        private void OnStartP1()
        {
            if (!CheckInputField())
            {
                return;
            }

            CreatePortMapping();
            isStartP1 = true;
            startHostButton.interactable = false;
        }

        /// <summary>
        /// Join counterpart of OnStartP1, setting the join flag and disabling the join button.
        /// </summary>
        private void OnStartP2()
        {
            if (!CheckInputField())
            {
                return;
            }

            CreatePortMapping();
            isStartP2 = true;
            joinHostButton.interactable = false;
        }

        private void OnCancel()
        {
            Singleton<GameManager>.Instance.LoadTitleScene();
        }

        private string GetLocalIP()
        {
            string localIP;
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
            {
                socket.Connect("8.8.8.8", 65530);
                IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                localIP = endPoint.Address.ToString();
            }
            return localIP;
        }

        /// <summary>
        /// Example: a random start of 7042 checks ports 7042 through 8041 against the active UDP
        /// listeners and returns the lowest one not in use. FirstOrDefault gives 0 when all 1000
        /// are taken, and the method then returns 8888.
        /// </summary>
        private int GetFirstFreeUDPPort()
        {
            //Get the first free port from the range of next 1000 ports starting at random port p between 7000 and 7099
            int randomStartPort = 7000 + UnityEngine.Random.Range(0, 100);
            int range = 1000;
            var rangeToCheck = Enumerable.Range(randomStartPort, range);
            var portsInUse =
                from p in rangeToCheck
                join used in IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners()
                on p equals used.Port
                select p;
            int firstFree = rangeToCheck.Except(portsInUse).FirstOrDefault();
            if (firstFree > 0)
            {
                UnityEngine.Debug.Log("FirstFreeUDPPortInRange = " + firstFree);
                return firstFree;
            }
            else
            {
                return 8888;
            }
        }

        private void SendMessage(string message, IPEndPoint remoteEndPoint)
        {
            byte[] sendBytes = System.Text.Encoding.UTF8.GetBytes(message);
            udpClient.Send(sendBytes, sendBytes.Length, remoteEndPoint);
            AddLog("Sending message to " + remoteEndPoint.Address.ToString() + ":" + remoteEndPoint.Port);
        }

        /// <summary>
        /// Keeps only the last 10 lines: adding an 11th drops the oldest. Each line is also written
        /// to the Unity console.
        /// </summary>
        private void AddLog(string s)
        {
            lock (logTextList)
            {
                logTextList.Add(s);
                if (logTextList.Count > 10)
                {
                    logTextList.RemoveAt(0);
                }
            }
            UnityEngine.Debug.Log(s);
        }

    }
}
