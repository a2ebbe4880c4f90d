/*
 * Models the text frames exchanged with controllers. Each frame is an INI-style document whose
 * keys sit in the unnamed section: FTY gives the frame type (REQ or ACK), TTI the transaction id
 * and TTN the retransmission number. NotificationMessageFactory reads these keys and, for REQ
 * frames, the ATY application type, then builds a message class that parses its own fields from
 * the same bytes. Outgoing frames work the other way: AckNotificationMessage and the remote
 * authorization responses fill a new IniDocument and send its UTF-8 text. Authorization request
 * functions arrive as comma-separated values and are decoded by
 * AuthorizationRequestFunctionParser.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NLog;
using Dratara.Infrastructure.Utils.Helpers;
using Dratara.Racs.Domain.MainModule;
using Dratara.Racs.Domain.MainModule.Entities;
using Dratara.Racs.Domain.MainModule.ExtensionObject.Export_INI;

namespace Dratara.Infrastructure.Communication.MC16.Notification
{
  /// <summary>
  /// Base for every frame; the type and both ids are fixed at construction.
  /// </summary>
  public abstract class AbstractNotificationMessage : INotificationMessage {

    private readonly string _type;

    private readonly int _transmissionTransactionId;

    private readonly int _retransmissionNumber;

    protected AbstractNotificationMessage(
      string type,
      int transmissionTransactionId,
      int retransmissionNumber) {
      _type = type;
      _transmissionTransactionId = transmissionTransactionId;
      _retransmissionNumber = retransmissionNumber;
    }

    public string Type {
      get { return _type; }
    }

    public int TransmissionTransactionId {
      get { return _transmissionTransactionId; }
    }

    public int RetransmissionNumber
    {
      get {
        return _retransmissionNumber;
      }
    }

    /// <summary>
    /// The comparison is an exact, case-sensitive string match against the constant.
    /// </summary>
    public bool IsReq() {
      return FrameType.REQ.Equals(Type);
    }

    public bool IsAck() {
      return FrameType.ACK.Equals(Type);
    }
  }

  /// <summary>
  /// Reply that confirms a received request by echoing its transaction id and retransmission
  /// number.
  /// </summary>
  public class AckNotificationMessage : AbstractNotificationMessage {

    public AckNotificationMessage(
      int transmissionTransactionId,
      int retransmissionNumber) : 
      base(FrameType.ACK, transmissionTransactionId, retransmissionNumber) {
    }

    public byte[] GetFrameBytes() {
      return Encoding.UTF8.GetBytes(ToString());
    }

    /// <summary>
    /// Example: transaction 5, retransmission 0 gives FTY=ACK, TTI=5, TTN=0 in the unnamed section,
    /// laid out by IniDocument.ToString.
    /// </summary>
    public override string ToString() {
      var document = new IniDocument();
      document.Section(string.Empty).Key("FTY").Value =
        FrameType.ACK;

      document.Section(string.Empty).Key("TTI").Value =
        TransmissionTransactionId.ToString();

      document.Section(string.Empty).Key("TTN").Value =
        RetransmissionNumber.ToString();
      return document.ToString();
    }
  }

  /// <summary>
  /// ACK received from a controller, carrying the endpoint it came from.
  /// </summary>
  public class ControllerAckNotificationMessage : AckNotificationMessage {
    private readonly RequestSource _source;

    public ControllerAckNotificationMessage(
      int transmissionTransactionId,
      int retransmissionNumber,
      RequestSource source
    ) : base(transmissionTransactionId, retransmissionNumber) {
      _source = source;
    }
    public RequestSource Source
    {
      get { return _source; }
    }
  }

  public class FrameType {
    public const string ACK = "ACK";
    public const string REQ = "REQ";
  }

  /// <summary>
  /// The factory decodes RVR, ERN and ETN; RVA is written only into outgoing responses.
  /// </summary>
  public class MessageType {
    public const string REMOTE_VERIFICATION_REQUEST        = "RVR";
    public const string REMOTE_VERIFICATION_ANSWER         = "RVA";
    public const string NEW_EVENTS_NOTIFICATION            = "ERN";
    public const string ACCESS_GRANTED_NOTIFICATION        = "ETN";
  }

  public class RequestSource {
    private readonly string _address;
    private readonly int _port;

    public RequestSource(string address, int port) {
      _address = address;
      _port = port;
    }

    public string Address {
      get { return _address; }
    }

    public int Port {
      get { return _port; }
    }

    public string AddressWithPort {
      get { return new IpAddressAndPort(_address, _port).IpAddressWithPort; }
    }
  }

  /// <summary>
  /// Access event from a controller (ETN). All fields are parsed in the constructor, so a malformed
  /// frame throws out of the constructor and the factory turns that into null.
  /// </summary>
  public class AccessNotificationMessage : RequestNotificationMessage {
    private int _eventTag;
    private int _credentialId1;
    private bool _unknowCredential;
    private int _pointId;
    private bool _granted;
    private IniDocument _document;

    public AccessNotificationMessage(int transmissionTransactionId,
                                     int retransmissionNumber,
                                     byte[] frameBytes,
                                     RequestSource requestSource) : base(
      FrameType.REQ, transmissionTransactionId, retransmissionNumber, requestSource) {
      ParseFrameBytes(frameBytes);
    }

    private void ParseFrameBytes(byte[] frameBytes) {
      string frameText = Encoding.UTF8.GetString(frameBytes);
      _document = IniDocument.Load(frameText);

      // ETT and OBI must be integers; any other value makes Int32.Parse throw.
      _eventTag = Int32.Parse(_document.Section(string.Empty).Key("ETT").Value);
      // A non-integer AC1 does not throw; TryParse leaves CredentialId at 0 and UnknownCredential
      // is set.
      if (!Int32.TryParse(_document.Section(string.Empty).Key("AC1").Value, out _credentialId1)) {
        _unknowCredential = true;
      }

      _pointId = Int32.Parse(_document.Section(string.Empty).Key("OBI").Value);
      // Only an exact "G" counts as granted; any other value, including lowercase, means not
      // granted.
      _granted =  "G".Equals(_document.Section(string.Empty).Key("RES").Value);
    }

    public int EventTag
    {
      get { return _eventTag; }
    }

    public int CredentialId
    {
      get { return _credentialId1; }
    }

    public bool UnknownCredential
    {
      get { return _unknowCredential; }
    }

    public int PointId
    {
      get { return _pointId; }
    }

    public bool Granted
    {
      get { return _granted; }
    }

    /// <summary>
    /// Returns the received document, which the client logs.
    /// </summary>
    public override string ToString()
    {
      return _document.ToString();
    }
  }

  /// <summary>
  /// New events notification (ERN); it keeps only the parsed document.
  /// </summary>
  public class NewEventsNotificationNotificationMessage : RequestNotificationMessage {
    private IniDocument _document;

    public NewEventsNotificationNotificationMessage(int transmissionTransactionId,
                                                    int retransmissionNumber,
                                                    byte[] frameBytes,
                                                    RequestSource requestSource)
      : base(FrameType.REQ, 
        transmissionTransactionId, 
        retransmissionNumber,
        requestSource) {
      ParseFrameBytes(frameBytes);
    }

    private void ParseFrameBytes(byte[] frameBytes) {
      string frameText = Encoding.UTF8.GetString(frameBytes);
      _document = IniDocument.Load(frameText);
    }

    public override string ToString()
    {
      return _document.ToString();
    }
  }

  /// <summary>
  /// Remote verification request (RVR) carrying event tag AET, credential AAC, location ALP and a
  /// list of authorization functions.
  /// </summary>
  public class RemoteAuthorizationRequestNotificationMessage : RequestNotificationMessage {
    private int _eventTag;
    private int _credentialId;
    private int _pointId;
    private List<AuthorizationRequestFunction> _authorizationRequestFunctions;
    private IniDocument _document;

    public RemoteAuthorizationRequestNotificationMessage(int transmissionTransactionId,
                                                         int retransmissionNumber,
                                                         byte[] frameBytes,
                                                         RequestSource requestSource)
      : base(FrameType.REQ, transmissionTransactionId, retransmissionNumber, requestSource) {
      ParseFrameBytes(frameBytes);
    }

    private void ParseFrameBytes(byte[] frameBytes) {
      string frameText = Encoding.UTF8.GetString(frameBytes);
      _document = IniDocument.Load(frameText);

      _eventTag = Int32.Parse(_document.Section(string.Empty).Key("AET").Value);
      _credentialId = Int32.Parse(_document.Section(string.Empty).Key("AAC").Value);
      _pointId = Int32.Parse(_document.Section(string.Empty).Key("ALP").Value);
      TryParseAuthorizationFunctions();
    }

    /// <summary>
    /// The regex is not anchored, so any key name that contains "A" followed by two digits matches,
    /// for example A01 or A12. The values are passed to the parser in the order of the section's
    /// keys.
    /// </summary>
    private void TryParseAuthorizationFunctions() {
      AuthorizationRequestFunctionParser parser = new AuthorizationRequestFunctionParser(
        _document.Section(string.Empty).Keys.Where(
          key => Regex.IsMatch(key.Name, "A{1}[0-9]{2}"))
         .Select(element => element.Value).ToArray());
      _authorizationRequestFunctions = parser.Parse();
    }

    public int EventTag {
      get { return _eventTag; }
    }

    public int CredentialId {
      get { return _credentialId; }
    }

    public int PointId {
      get { return _pointId; }
    }

    public List<AuthorizationRequestFunction> AuthorizationRequestFunctions
    {
      get { return _authorizationRequestFunctions; }
    }

    public override string ToString() {
      return _document.ToString();
    }

    /// <summary>
    /// Only the first parsed function decides; the result is false when no function parsed.
    /// </summary>
    public bool MachineAuthorizationRequired => AuthorizationRequestFunctions.Count > 0 &&
      AuthorizationRequestFunctions[0].RequiredAuthorizationMethods.MachineAuthorization;

    /// <summary>
    /// True when the first function asks for remote (V) or delayed (D) authorization.
    /// </summary>
    public bool RemoteAuthorizationRequired => AuthorizationRequestFunctions.Count > 0 &&
      (AuthorizationRequestFunctions[0].RequiredAuthorizationMethods.RemoteAuthorization 
      || AuthorizationRequestFunctions[0].RequiredAuthorizationMethods.DelayedAuthorization);
  }

  /// <summary>
  /// Turns each description string into an AuthorizationRequestFunction. An entry that fails, such
  /// as one with fewer than eight comma-separated fields, is logged and skipped, so the returned
  /// list can be shorter than the input but is never null.
  /// </summary>
  public class AuthorizationRequestFunctionParser {
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly IEnumerable<string> _authorizationRequestFunctionDescription;

    public AuthorizationRequestFunctionParser(IEnumerable<string> authorizationRequestFunctionDescription) {
      _authorizationRequestFunctionDescription = authorizationRequestFunctionDescription;
    }

    public List<AuthorizationRequestFunction> Parse() {
      List<AuthorizationRequestFunction> parsedFunctions = new List<AuthorizationRequestFunction>();

      foreach (string arf in _authorizationRequestFunctionDescription) {
        try {
          string[] splitedArf = arf.Split(',');
          short functionCode = splitedArf[0].AsShortValue();
          int optionsValue = splitedArf[1].AsIntValue(16);
          // Any value other than exactly "0" counts as accompanied access, including an empty
          // field.
          bool accompanimentAccess = !"0".Equals(splitedArf[2]);
          string functionObjectType =splitedArf[3];
          int functionObjectID = splitedArf[4].AsIntValue();
          string functionParameterType =splitedArf[5];
          string functionParameterValue =splitedArf[6];
          AuthorizationMethods requiredAuthorizationMethods = new AuthorizationMethods(splitedArf[7]);

          var options = ActionExecutionOptions.FromValue(optionsValue);
          var funcParam = new FunctionParameter(functionParameterType, functionParameterValue);

          parsedFunctions.Add(new AuthorizationRequestFunction(functionCode,
            options, accompanimentAccess,
            functionObjectType, functionObjectID, funcParam,
            requiredAuthorizationMethods));
        }
        catch (Exception ex) {
          _logger.Error(
            "Authorization request functions parse error. Authorization request function description: " + arf +
            ". Error details: " + ex.Message);
        }
      }
      return parsedFunctions;
    }
  }

  /// <summary>
  /// Decoded authorization request function. Only FunctionCode can be changed after construction.
  /// </summary>
  public class AuthorizationRequestFunction
  {
    public AuthorizationRequestFunction(short functionCode, ActionExecutionOptions options,
                                        bool accompanimentAccess,
                                        string objectType, int objectID, 
                                        FunctionParameter functionParameter,
                                        AuthorizationMethods requiredAuthorizationMethods)
    {
      FunctionCode = functionCode;
      Options = options;
      AccompanimentAccess = accompanimentAccess;
      ObjectType = objectType;
      ObjectID = objectID;
      FunctionParameter = functionParameter;
      RequiredAuthorizationMethods = requiredAuthorizationMethods;
    }

    public short FunctionCode { get; set; }
    public ActionExecutionOptions Options { get; }
    public bool AccompanimentAccess { get; }
    public string ObjectType { get; }
    public int ObjectID { get; }
    public FunctionParameter FunctionParameter { get; }
    public AuthorizationMethods RequiredAuthorizationMethods { get; }
  }

  /// <summary>
  /// Each flag is set when its letter appears anywhere in the text, case-sensitive. For example,
  /// "MV" sets machine and remote but not delayed.
  /// </summary>
  public class AuthorizationMethods {
    public AuthorizationMethods(string authorizationMethods) {
      MachineAuthorization = authorizationMethods.Contains("M");
      RemoteAuthorization = authorizationMethods.Contains("V");
      DelayedAuthorization = authorizationMethods.Contains("D");
    }

    public bool MachineAuthorization { get; }
    public bool RemoteAuthorization { get; }
    public bool DelayedAuthorization { get; }

    /// <summary>
    /// Packs the flags into one byte: bit 0 machine, bit 1 remote, bit 2 delayed, because
    /// BitArray.CopyTo puts index 0 in the least significant bit. Example: "MD" gives 1 + 4 = 5.
    /// </summary>
    public byte Flag {
      get
      {
        BitArray bitArray = new BitArray(3);
        bitArray.Set(0, MachineAuthorization);
        bitArray.Set(1, RemoteAuthorization);
        bitArray.Set(2, DelayedAuthorization);
        byte[] keplerFlag = new byte[1];
        bitArray.CopyTo(keplerFlag, 0);
        return keplerFlag[0];
      }
    }
  }

  /// <summary>
  /// Request received from a controller, with the endpoint it came from.
  /// </summary>
  public class RequestNotificationMessage : AbstractNotificationMessage {
    private readonly RequestSource _source;

    public RequestNotificationMessage(string type,
      int transmissionTransactionId,
      int retransmissionNumber,
      RequestSource source) : base(type, transmissionTransactionId, retransmissionNumber) {
      _source = source;
    }

    public RequestSource Source
    {
      get { return _source; }
    }
  }

  /// <summary>
  /// Negative answer: the given reason code is written as the A01 result.
  /// </summary>
  public class RemoteAuthorizationDenyResponseNotificationMessage : RemoteAuthorizationResponseNotificationMessage {
    private readonly int _reason;

    public RemoteAuthorizationDenyResponseNotificationMessage(RemoteAuthorizationRequest request, int reason)
      : base(request) {
      _reason = reason;
    }

    protected override int GetAuthorizationResult() {
      return _reason;
    }
  }

  public class RemoteAuthorizationGrantResponseNotificationMessage : RemoteAuthorizationResponseNotificationMessage {
    public RemoteAuthorizationGrantResponseNotificationMessage(RemoteAuthorizationRequest request)
      : base(request) {
    }

    protected override int GetAuthorizationResult() {
      return 0; //udzielenie autoryzacji
    }
  }

  /// <summary>
  /// RVA answer to a remote verification request. The transaction id is the request's TransactionID
  /// and the retransmission number is always 0, set by the base class.
  /// </summary>
  public abstract class RemoteAuthorizationResponseNotificationMessage : ResponseNotificationMessage {
    private readonly RemoteAuthorizationRequest _request;

    protected RemoteAuthorizationResponseNotificationMessage(RemoteAuthorizationRequest request): 
      base(request.TransactionID) {
      _request = request;
    }

    protected abstract int GetAuthorizationResult();

    /// <summary>
    /// Writes FTY=REQ and ATY=RVA, copies the event tag, credential and location from the request,
    /// writes AC2 as empty, and puts the result in A01: 0 for a grant, the reason for a deny.
    /// </summary>
    public override string ToString() {
      var document = new IniDocument();
      document.Section(string.Empty).Key("FTY").Value = FrameType.REQ;

      document.Section(string.Empty).Key("TTI").Value =
        _request.TransactionID.ToString();

      document.Section(string.Empty).Key("TTN").Value =
        RetransmissionNumber.ToString();

      document.Section(string.Empty).Key("ATY").Value = MessageType.REMOTE_VERIFICATION_ANSWER;

      document.Section(string.Empty).Key("AET").Value = 
        _request.EventTag.Value.ToString();

      document.Section(string.Empty).Key("AAC").Value =
        _request.CredentialID.Value.ToString();

      document.Section(string.Empty).Key("AC2").Value = "";

      document.Section(string.Empty).Key("ALP").Value =
        _request.LocationID.ToString();

      document.Section(string.Empty).Key("A01").Value =
        GetAuthorizationResult().ToString();
      return document.ToString();
    }

    public RemoteAuthorizationRequest Request
    {
      get { return _request; }
    }

    /// <summary>
    /// The destination comes from the request, so SendAsync replies to the endpoint that sent the
    /// request.
    /// </summary>
    public override string RequestSourceAddress
    {
      get { return _request?.SourceAddress; }
    }

    public override int RequestSourcePort
    {
      get { return _request.SourcePort; }
    }
  }

  /// <summary>
  /// Outgoing request frame; the type is REQ and the retransmission number is 0. Subclasses supply
  /// the text and the destination.
  /// </summary>
  public abstract class ResponseNotificationMessage : AbstractNotificationMessage {
    public abstract string RequestSourceAddress { get; }
    public abstract int RequestSourcePort { get; }

    protected ResponseNotificationMessage(int transmissionTransactionId) 
      : base(FrameType.REQ, transmissionTransactionId, 0) {      
    }

    public byte[] GetFrameBytes() {
      return Encoding.UTF8.GetBytes(ToString());
    }
  }

  /// <summary>
  /// Hands out ids cycling from 1 to 98. After returning 98 the counter is 99, so the next call
  /// resets it and returns 1. The value 99 is outside the cycle and is exposed as
  /// FileCommandMessageID.
  /// </summary>
  public class TransmissionTransactionId {
    private int _counter = 1;

    private const int MIN_MESSAGE_ID = 1;
    private const int MAX_MESSAGE_ID = 98;

    public static byte FileCommandMessageID
    {
      get { return 99; }
    }

    public int Get() {
      if (_counter > MAX_MESSAGE_ID) {
        _counter = MIN_MESSAGE_ID;
      }
      return _counter++;
    }
  }

  public interface INotificationChannelClient {
    event EventHandler<INotificationMessage> MessageReceived;
    event EventHandler<ControllerAckNotificationMessage> AckReceived;

    Task StartListen(int remotePort);

    void Dispose();
    Task SendAsync(ResponseNotificationMessage notificationMessage);
  }

  public class NotificationMessageFactory : INotificationMessageFactory {
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Returns null for any frame it cannot decode: unknown FTY, unknown ATY, non-integer TTI or
    /// TTN, or an exception from a message constructor. Each case is logged together with the frame
    /// text.
    /// </summary>
    public INotificationMessage Create(RequestSource requestSource, byte[] frameBytes) {
      string frameText = string.Empty;
      try {
        frameText = Encoding.UTF8.GetString(frameBytes);
        IniDocument document = IniDocument.Load(frameText);
        string frameType = document.Section(string.Empty).Key("FTY").Value;
        int transmissionTransactionId =
          Int32.Parse(document.Section(string.Empty).Key("TTI").Value);
        int transmissionRetransmissionNumber =
          Int32.Parse(document.Section(string.Empty).Key("TTN").Value);

        // The frame type must match exactly, so "req" falls through as an unknown frame type.
        if (frameType.Equals(FrameType.REQ)) {
          string applicationType = document.Section(string.Empty).Key("ATY").Value;
          switch (applicationType) {
            case MessageType.REMOTE_VERIFICATION_REQUEST:
              return new RemoteAuthorizationRequestNotificationMessage(
                transmissionTransactionId, transmissionRetransmissionNumber,
                frameBytes, requestSource);
            case MessageType.NEW_EVENTS_NOTIFICATION:
              return new NewEventsNotificationNotificationMessage(
                transmissionTransactionId, transmissionRetransmissionNumber,
                frameBytes, requestSource);
            case MessageType.ACCESS_GRANTED_NOTIFICATION:
              return new AccessNotificationMessage(
                transmissionTransactionId, transmissionRetransmissionNumber,
                frameBytes, requestSource);
          }
          _logger.Error(
            "Decode remote authorization request frame. Unknow application type. Frame content: " + frameText);
          return null;
        }

        // ACK frames carry only the header, so no further keys are read.
        if (frameType.Equals(FrameType.ACK)) {
          return new ControllerAckNotificationMessage(
            transmissionTransactionId, transmissionRetransmissionNumber, requestSource);
        }
        _logger.Error("Decode remote authorization request frame. Unknow frame type. Frame content: " + frameText);
        return null;
      }
      catch (Exception ex) {
        _logger.Error("Decode remote authorization request frame. Error: " + ex.Message +
                      ". Frame content: " + frameText);
        return null;
      }
    }
  }

  public interface INotificationMessageFactory {
    INotificationMessage Create(RequestSource requestSource, byte[] frameBytes);
  }

  public interface INotificationMessage {
    int TransmissionTransactionId { get; }

    int RetransmissionNumber { get; }

    bool IsReq();
    bool IsAck();
  }
}
