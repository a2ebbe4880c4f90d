/*
 * Carries one remote authorization request: the transaction, an optional event tag and credential,
 * the location, and the sender's address and port.
 */
namespace Dratara.Racs.Domain.MainModule.Entities {
  public class RemoteAuthorizationRequest {
    public int TransactionID { get; set; }
    public int? EventTag { get; set; }
    public int? CredentialID { get; set; }
    public int LocationID { get; set; }
    public string SourceAddress { get; set; }
    public int SourcePort { get; set; }
  }
}
