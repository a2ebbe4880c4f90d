/*
 * Runs a console listener that answers remote verification requests. It logs at Trace level to the
 * console and listens on the port given as the first argument, or on the default port if there is
 * none. The remaining arguments are the credential ids to grant. Each remote authorization request
 * is copied into a RemoteAuthorizationRequest and answered with a grant or a deny response, while
 * controller acks are only printed. Pressing Enter disposes the client.
 */
using System;
using System.Linq;
using NLog;
using Dratara.Racs.Domain.MainModule.Entities;

namespace Dratara.Infrastructure.Communication.MC16.Notification.Example {
  public static class Program {
    public static void Main(string[] args) {
      LogManager.Setup().LoadConfiguration(builder =>
        builder.ForLogger().FilterMinLevel(LogLevel.Trace).WriteToConsole());
      // int.Parse throws on a non-numeric first argument, so only a missing argument falls back to
      // the default port.
      var port = args.Length > 0
        ? int.Parse(args[0])
        : AccessNotificationParameters.DEFAULT_ACCESS_NOTIFICATION_PORT;
      // For example, running with "7080 1001 1002" listens on 7080 and grants credentials 1001 and
      // 1002; any other credential is denied.
      var grantedCredentials = args.Skip(1).ToArray();

      var client = new NotificationChannelClient();
      client.MessageReceived += async (sender, message) => {
        Console.WriteLine(
          $"Received {message.GetType().Name}, transaction {message.TransmissionTransactionId}");
        if (message is RemoteAuthorizationRequestNotificationMessage verification) {
          var request = new RemoteAuthorizationRequest {
            TransactionID = verification.TransmissionTransactionId,
            EventTag = verification.EventTag,
            CredentialID = verification.CredentialId,
            LocationID = verification.PointId,
            SourceAddress = verification.Source.Address,
            SourcePort = verification.Source.Port
          };
          // Ids are compared as text against the arguments, so an argument such as "01001" matches
          // nothing.
          if (grantedCredentials.Contains(verification.CredentialId.ToString())) {
            await client.SendAsync(new RemoteAuthorizationGrantResponseNotificationMessage(request));
          } else {
            await client.SendAsync(new RemoteAuthorizationDenyResponseNotificationMessage(request, 1));
          }
        }
      };
      client.AckReceived += (sender, ack) => Console.WriteLine(
        $"Controller ACK, transaction {ack.TransmissionTransactionId} from {ack.Source.AddressWithPort}");

      var listening = client.StartListen(port);
      // Only a task that has already faulted when StartListen returns, such as a failed bind, is
      // reported here; the task is not awaited.
      if (listening.IsFaulted) {
        // Task.Exception is an AggregateException, so the socket error is read from its
        // InnerException.
        Console.WriteLine($"Cannot listen on {port}: {listening.Exception.InnerException.Message}");
        return;
      }
      Console.WriteLine($"Listening on {port}. Press Enter to stop.");
      Console.ReadLine();
      client.Dispose();
    }
  }
}
