/*
 * Listens on a bound UDP socket for text frames from controllers, turns each datagram into a
 * message through NotificationMessageFactory, and raises an event for it. StartListen builds the
 * socket and loops on receive until Dispose cancels the token and closes the socket. Each datagram
 * goes to OnReceiveData. For REQ frames it first sends an ACK back to the sender and then raises
 * MessageReceived; other parsed frames raise AckReceived. SendAsync and the ACK path use the
 * socket that StartListen creates, so StartListen has to run first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Dratara.Infrastructure.Utils.Extensions;
using Dratara.Infrastructure.Utils.Helpers;

namespace Dratara.Infrastructure.Communication.MC16.Notification {
  public class NotificationChannelClient : INotificationChannelClient {

    public event EventHandler<INotificationMessage> MessageReceived;
    public event EventHandler<ControllerAckNotificationMessage> AckReceived;

    protected readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Created by StartListen and shared by the receive loop, the ACK send and SendAsync; it stays
    /// null until StartListen runs.
    /// </summary>
    protected UdpClient UdpClient;


    private readonly NotificationMessageFactory _notificationMessageFactory =
      new NotificationMessageFactory();

    /// <summary>
    /// Set by Dispose so the receive loop can tell an exception caused by shutdown from an
    /// unexpected one.
    /// </summary>
    private bool _disposing;
    private CancellationTokenSource _cancellationTokenSource;
    private CancellationToken _cancellationToken;

    /// <summary>
    /// The returned task completes only when the loop exits, after Dispose or once the socket is
    /// gone.
    /// </summary>
    public async Task StartListen(int remotePort) {
      _cancellationTokenSource = new CancellationTokenSource();
      _cancellationToken = _cancellationTokenSource.Token;
      _disposing = false;
      UdpClient = new UdpClient() {
        Client = {
          EnableBroadcast = true,
          ReceiveBufferSize = 1024,
          SendBufferSize = 1024,
          ReceiveTimeout = 500,
          SendTimeout = 100
        }
      };
      // Both options are set before Bind so the port can be shared with other sockets bound to it.
      UdpClient.Client.SetSocketOption(SocketOptionLevel.Socket,
        SocketOptionName.ReuseAddress, true);
      UdpClient.Client.SetSocketOption(SocketOptionLevel.Socket,
        SocketOptionName.ExclusiveAddressUse, false);
      UdpClient.Client.Bind(new IPEndPoint(IPAddress.Any, remotePort));

      Logger.Info($"NotificationChannel start listening on: {remotePort}");

      // The token is checked only between receives, because ReceiveAsync gets no token. Closing
      // the socket in Dispose is what ends a pending wait.
      while (!_cancellationToken.IsCancellationRequested) {
        try {
          Logger.Trace($"NotificationChannel wait for message on: {remotePort}");
          var data = await UdpClient.ReceiveAsync();
          // OnReceiveData is async void and is not awaited. The loop goes straight back to
          // receiving while an ACK may still be sending, and failures there are caught inside that
          // method.
          OnReceiveData(data);
        }
        catch (SocketException ex) {
          Logger.Error(ex.Message);
        }
        catch (ObjectDisposedException) {
          // When Dispose has run or the socket is gone, the exception means shutdown and the loop
          // ends; otherwise it is logged and receiving continues.
          if (UdpClient.Client == null || _disposing) {
            break;
          }
          Logger.Error("Connection has been disposed");
        }
        catch (Exception ex) {
          if (UdpClient.Client == null || _disposing) {
            break;
          }
          Logger.Error("Exception in OnRecieveData: " + ex.Message);
        }
      }
    }
    
    /// <summary>
    /// Parses one datagram, acknowledges it if it is a request, and hands it to subscribers. It
    /// logs every exception and does not rethrow.
    /// </summary>
    private async void OnReceiveData(UdpReceiveResult result) {
      try {
        IPEndPoint remoteEndPoint = result.RemoteEndPoint;
        byte[] frameBytes = result.Buffer;
        // Empty datagrams are dropped without a reply.
        if (frameBytes.Length == 0) {
          return;
        }

        // The sender's endpoint becomes the RequestSource stored in the parsed message, so a later
        // response can be addressed back to it.
        var remoteIpAddressAndPort =
          new IpAddressAndPort(remoteEndPoint.ToString());

        var frame = _notificationMessageFactory.Create(
          new RequestSource(remoteIpAddressAndPort.IpAddress,
            remoteIpAddressAndPort.Port), frameBytes);
        // The factory returns null for frames it cannot decode; these are dropped and get no ACK.
        if (frame == null) {
          return;
        }

        Logger.Trace(
          "From. Controller: {0}. Port: {1}. Frame:\r\n{2}".FormatWith(
            remoteIpAddressAndPort.IpAddress, remoteIpAddressAndPort.Port,
            frame));

        // The ACK repeats the request's transaction id and retransmission number and goes to the
        // exact endpoint it came from. If the send throws, subscribers never see the request.
        if (frame.IsReq()) {
          AckNotificationMessage ackFrame = new AckNotificationMessage(
            frame.TransmissionTransactionId,
            frame.RetransmissionNumber
          );
          var ackFrameBytes = ackFrame.GetFrameBytes();

          Logger.Trace(
            "Before send ACK. Controller: {0}. Port: {1}. Frame:\r\n{2}"
              .FormatWith(remoteIpAddressAndPort.IpAddress,
                remoteIpAddressAndPort.Port, ackFrame));
          await UdpClient.SendAsync(ackFrameBytes, ackFrameBytes.Length,
            remoteEndPoint);
          Logger.Trace(
            "After send ACK. Controller: {0}. Port: {1}. Frame:\r\n{2}"
              .FormatWith(remoteIpAddressAndPort.IpAddress,
                remoteIpAddressAndPort.Port, ackFrame));

          RaiseNotificationMessage(frame);
        } else {
          // The factory returns only ControllerAckNotificationMessage for non-REQ frames, so this
          // cast yields that type.
          RaiseAckReceived(frame as ControllerAckNotificationMessage);
        }
      }
      catch (SocketException ex) {
        Logger.Error(ex.Message);
      }
      catch (ObjectDisposedException) {
        Logger.Error("Connection has been disposed");
      }
      catch (Exception ex) {
        Logger.Error("Exception in OnRecieveData: " + ex.Message);
      }
    }

    private void RaiseNotificationMessage(
      INotificationMessage notificationMessage) {
      MessageReceived?.Invoke(this, notificationMessage);
    }

    private void RaiseAckReceived(
      ControllerAckNotificationMessage notificationMessage) {
      AckReceived?.Invoke(this, notificationMessage);
    }

    /// <summary>
    /// The destination comes from the message and is parsed with IPAddress.Parse, so
    /// RequestSourceAddress must be a literal IP address. Errors are logged and rethrown to the
    /// caller.
    /// </summary>
    public async Task SendAsync(ResponseNotificationMessage notificationMessage) {
      var frameBytes = notificationMessage.GetFrameBytes();

      try {
        Logger.Trace(
          $"To. Controller: {notificationMessage.RequestSourceAddress}. Port: {notificationMessage.RequestSourcePort}. Frame:\r\n{notificationMessage}");
        await UdpClient.SendAsync(frameBytes, frameBytes.Length,
          new IPEndPoint(
            IPAddress.Parse(notificationMessage.RequestSourceAddress),
            notificationMessage.RequestSourcePort));
      }
      catch (Exception e) {
        Logger.Error(
          "To. Controller: {0}. Port: {1}. Error: {2}".FormatWith(
            notificationMessage.RequestSourceAddress,
            notificationMessage.RequestSourcePort, e.Message));
        throw;
      }
    }

    public void LogTrace(string message) {
      Logger.Trace(message);
    }


    /// <summary>
    /// Cancelling and setting _disposing before Close makes the exception that closing raises in
    /// the loop count as shutdown, so the loop ends instead of logging and continuing.
    /// </summary>
    public void Dispose() {
      _cancellationTokenSource?.Cancel();
      _disposing = true;
      Logger.Debug("Before: UdpClient.Close()");
      UdpClient?.Close();
      Logger.Debug("After: UdpClient.Close()");
    }
  }
}
