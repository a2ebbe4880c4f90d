/*
 * Exercises the notification channel over loopback UDP, with a local UdpClient acting as the
 * controller that sends frames and reads the replies. The tests cover the ack and event for a
 * remote verification request, and check that controller acks are raised without any reply. They
 * also check the exact grant and deny frames, frame decoding by the factory, parsing of
 * authorization functions, wrapping of transaction ids and release of the port on dispose. Frames
 * are lines of three-letter key=value pairs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dratara.Racs.Domain.MainModule.Entities;
using Xunit;

namespace Dratara.Infrastructure.Communication.MC16.Notification.Tests {
  public class NotificationChannelTests {
    /// <summary>
    /// This request carries transaction 7, event tag 10, credential 1001, point 3 and one function
    /// entry for object 5 whose last field is MV.
    /// </summary>
    private const string RemoteVerificationRequest =
      "FTY=REQ\r\nTTI=7\r\nTTN=1\r\nATY=RVR\r\nAET=10\r\nAAC=1001\r\nALP=3\r\nA01=1,0A,0,D,5,P,1,MV\r\n";

    /// <summary>
    /// Binding port 0 lets the operating system pick a free loopback port, which is released when
    /// the probe is disposed on return.
    /// </summary>
    private static int FreePort() {
      using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
      return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
    }

    private static async Task<string> Receive(UdpClient controller, int milliseconds = 5000) {
      // The token cancels the receive after the given time, so a missing reply fails with
      // OperationCanceledException instead of hanging; the ack test relies on this.
      using var timeout = new CancellationTokenSource(milliseconds);
      var result = await controller.ReceiveAsync(timeout.Token);
      return Encoding.UTF8.GetString(result.Buffer);
    }

    private static Task Send(UdpClient controller, int port, string frame) {
      var bytes = Encoding.UTF8.GetBytes(frame);
      return controller.SendAsync(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
    }

    private static async Task<T> Within<T>(TaskCompletionSource<T> source) {
      // Task.WhenAny returns whichever task finishes first, so Assert.Same fails the test unless
      // the source completes within 5 seconds.
      Assert.Same(source.Task, await Task.WhenAny(source.Task, Task.Delay(5000)));
      return source.Task.Result;
    }

    [Fact]
    public async Task RemoteVerificationRequestIsAcknowledgedAndRaised() {
      var port = FreePort();
      var client = new NotificationChannelClient();
      using var controller = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
      var received = new TaskCompletionSource<INotificationMessage>();
      // TrySetResult keeps any later message from throwing once the source is already set.
      client.MessageReceived += (sender, message) => received.TrySetResult(message);
      _ = client.StartListen(port);

      await Send(controller, port, RemoteVerificationRequest);

      // The reply echoes the request's TTI and TTN values and reaches the controller at its own
      // port.
      Assert.Equal("FTY=ACK\r\nTTI=7\r\nTTN=1\r\n", await Receive(controller));
      var request = Assert.IsType<RemoteAuthorizationRequestNotificationMessage>(await Within(received));
      Assert.Equal(7, request.TransmissionTransactionId);
      Assert.Equal(10, request.EventTag);
      Assert.Equal(1001, request.CredentialId);
      Assert.Equal(3, request.PointId);
      Assert.Equal("127.0.0.1", request.Source.Address);
      // Source records the controller's ephemeral port, which is where responses to this request
      // go.
      Assert.Equal(((IPEndPoint)controller.Client.LocalEndPoint).Port, request.Source.Port);
      var function = Assert.Single(request.AuthorizationRequestFunctions);
      Assert.Equal(5, function.ObjectID);
      // Both flags are expected to be set because the function's methods field is MV.
      Assert.True(request.MachineAuthorizationRequired);
      Assert.True(request.RemoteAuthorizationRequired);
      client.Dispose();
    }

    [Fact]
    public async Task ControllerAckIsRaisedAndNotAnswered() {
      var port = FreePort();
      var client = new NotificationChannelClient();
      using var controller = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
      var received = new TaskCompletionSource<ControllerAckNotificationMessage>();
      client.AckReceived += (sender, message) => received.TrySetResult(message);
      _ = client.StartListen(port);

      await Send(controller, port, "FTY=ACK\r\nTTI=12\r\nTTN=0\r\n");

      var ack = await Within(received);
      Assert.Equal(12, ack.TransmissionTransactionId);
      Assert.Equal("127.0.0.1:" + ((IPEndPoint)controller.Client.LocalEndPoint).Port,
        ack.Source.AddressWithPort);
      // A 300 ms receive that gets cancelled shows that no frame came back for the ack.
      await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Receive(controller, 300));
      client.Dispose();
    }

    [Fact]
    public async Task GrantAndDenyAnswersReachTheRequestSource() {
      var client = new NotificationChannelClient();
      using var controller = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
      // The request's SourcePort is the controller's port, so the expected responses arrive at the
      // controller.
      _ = client.StartListen(FreePort());
      var request = new RemoteAuthorizationRequest {
        TransactionID = 7, EventTag = 10, CredentialID = 1001, LocationID = 3,
        SourceAddress = "127.0.0.1",
        SourcePort = ((IPEndPoint)controller.Client.LocalEndPoint).Port
      };

      await client.SendAsync(new RemoteAuthorizationGrantResponseNotificationMessage(request));
      // A grant frame uses TTN=0 and the type RVA, and ends with A01=0.
      Assert.Equal("FTY=REQ\r\nTTI=7\r\nTTN=0\r\nATY=RVA\r\nAET=10\r\nAAC=1001\r\nAC2=\r\nALP=3\r\nA01=0\r\n",
        await Receive(controller));

      // The deny frame differs only in A01, which carries the 4 passed to the constructor;
      // EndsWith ignores the header lines.
      await client.SendAsync(new RemoteAuthorizationDenyResponseNotificationMessage(request, 4));
      Assert.EndsWith("ATY=RVA\r\nAET=10\r\nAAC=1001\r\nAC2=\r\nALP=3\r\nA01=4\r\n", await Receive(controller));
      client.Dispose();
    }

    [Fact]
    public void FactoryDecodesNotificationsAndRejectsBadFrames() {
      var factory = new NotificationMessageFactory();
      var source = new RequestSource("127.0.0.1", 7080);
      INotificationMessage Create(string frame) => factory.Create(source, Encoding.UTF8.GetBytes(frame));

      // An empty AC1 marks an unknown credential, and RES=G reads as granted while RES=D reads as
      // not granted.
      var unknown = Assert.IsType<AccessNotificationMessage>(
        Create("FTY=REQ\r\nTTI=2\r\nTTN=0\r\nATY=ETN\r\nETT=20\r\nAC1=\r\nOBI=4\r\nRES=G\r\n"));
      Assert.Equal(20, unknown.EventTag);
      Assert.Equal(4, unknown.PointId);
      Assert.True(unknown.Granted);
      Assert.True(unknown.UnknownCredential);
      var known = Assert.IsType<AccessNotificationMessage>(
        Create("FTY=REQ\nTTI=3\nTTN=0\nATY=ETN\nETT=21\nAC1=1001\nOBI=4\nRES=D\n"));
      Assert.False(known.Granted);
      Assert.False(known.UnknownCredential);
      Assert.Equal(1001, known.CredentialId);

      Assert.IsType<NewEventsNotificationNotificationMessage>(Create("FTY=REQ\r\nTTI=4\r\nTTN=0\r\nATY=ERN\r\n"));
      // An unknown ATY, an unknown FTY and a non-numeric TTI each give null instead of an
      // exception.
      Assert.Null(Create("FTY=REQ\r\nTTI=5\r\nTTN=0\r\nATY=XYZ\r\n"));
      Assert.Null(Create("FTY=XYZ\r\nTTI=6\r\nTTN=0\r\n"));
      Assert.Null(Create("FTY=REQ\r\nTTI=x\r\nTTN=0\r\nATY=ERN\r\n"));
    }

    [Fact]
    public void ParserSkipsBadEntriesAndReadsAuthorizationMethods() {
      // The first entry is dropped because "ZZ" is not hexadecimal, while "0A" in the second entry
      // reads as 10.
      var functions = new AuthorizationRequestFunctionParser(
        new[] { "1,ZZ,0,D,5,P,1,V", "2,0A,1,D,6,P,9,MD" }).Parse();

      var function = Assert.Single(functions);
      Assert.Equal(2, function.FunctionCode);
      Assert.Equal(10, function.Options.Value);
      Assert.True(function.AccompanimentAccess);
      Assert.Equal("D", function.ObjectType);
      Assert.Equal(6, function.ObjectID);
      Assert.Equal("P", function.FunctionParameter.Type);
      Assert.Equal("9", function.FunctionParameter.Value);
      Assert.True(function.RequiredAuthorizationMethods.MachineAuthorization);
      Assert.False(function.RequiredAuthorizationMethods.RemoteAuthorization);
      Assert.True(function.RequiredAuthorizationMethods.DelayedAuthorization);
      // The letters combine into the flag: MD gives 5, while V alone gives 2.
      Assert.Equal(5, function.RequiredAuthorizationMethods.Flag);
      Assert.Equal(2, new AuthorizationMethods("V").Flag);
    }

    [Fact]
    public void TransactionIdCountsToNinetyEightAndStartsAgain() {
      var transactionId = new TransmissionTransactionId();
      // Ninety-eight calls return 1 through 98 in order, and the ninety-ninth call returns 1
      // again.
      Assert.Equal(Enumerable.Range(1, 98), Enumerable.Range(0, 98).Select(_ => transactionId.Get()));
      Assert.Equal(1, transactionId.Get());
    }

    [Fact]
    public async Task DisposeReleasesThePort() {
      var port = FreePort();
      var client = new NotificationChannelClient();
      var sharing = new NotificationChannelClient();
      var listening = client.StartListen(port);
      // A second client binding the same port must not fault, so the listener allows the port to
      // be shared.
      Assert.False(sharing.StartListen(port).IsFaulted);
      sharing.Dispose();
      client.Dispose();
      // After disposal the listen task has to complete within 5 seconds.
      Assert.Same(listening, await Task.WhenAny(listening, Task.Delay(5000)));

      // The plain bind succeeds only after both clients have released the port, and the new client
      // must then fail with SocketException because the port is taken.
      using var rebound = new UdpClient(new IPEndPoint(IPAddress.Any, port));
      await Assert.ThrowsAsync<SocketException>(() => new NotificationChannelClient().StartListen(port));
    }
  }
}
