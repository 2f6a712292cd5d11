/*
 * Answers UDP discovery requests on port 7777 with a fixed ASCII reply. Start opens the socket and
 * begins an asynchronous receive; each callback reads one datagram, replies to its sender and
 * starts the next receive, and OnDestroy closes the socket to end the chain.
 */
using UnityEngine;
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

public class ServerResponder : MonoBehaviour
{
    UdpClient udpClient;
    private int BroadcastPort = 7777;
    private string serverInfo = "ServerInfoMessage";

    void Start()
    {
        udpClient = new UdpClient(BroadcastPort);
        udpClient.BeginReceive(new AsyncCallback(ReceivedDiscoveryRequest), udpClient);
    }

    /// <summary>
    /// Runs as an asynchronous callback, possibly off Unity's main thread.
    /// </summary>
    void ReceivedDiscoveryRequest(IAsyncResult ar)
    {
        UdpClient u = (UdpClient)ar.AsyncState;
        // EndReceive fills e with the sender's address, which becomes the reply target.
        IPEndPoint e = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            Byte[] receiveBytes = u.EndReceive(ar, ref e);
            string receiveString = Encoding.ASCII.GetString(receiveBytes);

            Debug.Log("Received discovery request: " + receiveString);

            Byte[] sendBytes = Encoding.ASCII.GetBytes(serverInfo);
            u.Send(sendBytes, sendBytes.Length, e);
        }
        catch (SocketException ex)
        {
            // 一次收发失败（如回复发往已关闭的端口）不停止应答
            Debug.LogWarning("Discovery request failed: " + ex.Message);
        }
        catch (ObjectDisposedException)
        {
            // 对象销毁时已关闭
            return;
        }
        // Reached after a success or a SocketException, so the responder keeps listening after a
        // failed exchange.
        u.BeginReceive(new AsyncCallback(ReceivedDiscoveryRequest), u);
    }

    void OnDestroy()
    {
        udpClient.Close();
    }
}
