/*
 * Implements a standby claim exchange. BuildClaim serialises a StandbyClaimRequest into XML and
 * TryParseClaim validates it back. StandbyClaimGate decides presented claims for one attempt: the
 * first with a matching capability wins, and later ends move the attempt to completed or cancelled
 * exactly once. The invocation number TryAccept hands out is what BuildReply writes and
 * ShouldWakeStartup compares against the winner. StandbySeatRecorder appends session and process
 * id lines to a per-claim seat file. AuthenticateReply separately assembles an Authenticate XML
 * answer by string concatenation.
 */
using System.Globalization;
using System.Diagnostics;
using System.Text;
using System.Xml;

namespace PririDex.Common.Infrastructure;

/// <summary>One standby claim as carried in the claim XML.</summary>
public sealed class StandbyClaimRequest
{
    /// <summary>
    /// Every property starts as an empty string; TryParseClaim's length checks also rely on
    /// ReadElement never returning null.
    /// </summary>
    public string Capability { get; set; } = string.Empty;
    public string ClaimId { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// Held as plain text here; BuildClaim writes it as Base64 of its UTF-8 bytes and TryParseClaim
    /// decodes it back.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string File { get; set; } = string.Empty;
    public string RequestXml { get; set; } = string.Empty;
}

/// <summary>Builds and parses the claim datagram and its accepted-or-refused reply; the reply carries the acting invocation.</summary>
public static class StandbyClaimProtocol
{
    /// <summary>
    /// ClaimMethod doubles as the claim's root element name, which TryParseClaim checks exactly,
    /// and ModePassword doubles as the element name for the encoded password.
    /// </summary>
    public const string CapabilityHeaderName = "X-Seltavan-Standby-Capability";
    public const string CapabilityEnvironmentVariable = "SELTAVAN_STANDBY_CAPABILITY";
    public const string ServerCredentialHeaderName = "X-Seltavan-Server-Credential";
    /// <summary>
    /// SeatPath appends this suffix to the claim id.
    /// </summary>
    public const string SeatFileSuffix = ".seat";
    public const string ClaimMethod = "StandbyClaim";
    public const string StandbyToken = "GOSDREI";
    public const string ModePassword = "Password";
    public const string ModeReconnect = "Reconnect";
    /// <summary>
    /// TryParseReply treats any Result value other than ResultAccepted, including a missing
    /// attribute, as refused.
    /// </summary>
    public const string ResultAccepted = "Accepted";
    public const string ResultRefused = "Refused";

    /// <summary>
    /// Writes every field as a child element in a fixed order, empty ones included, so the parser
    /// finds each name whether or not it was set.
    /// </summary>
    public static string BuildClaim(StandbyClaimRequest request)
    {
        var document = new XmlDocument();
        var root = document.CreateElement(ClaimMethod);
        document.AppendChild(root);
        AddElement(document, root, "Capability", request.Capability);
        AddElement(document, root, "ClaimId", request.ClaimId);
        AddElement(document, root, "Mode", request.Mode);
        AddElement(document, root, "UserName", request.UserName);
        // Example: a Password of "ab" becomes the text YWI=; a null Password throws here, because
        // only AddElement maps null to empty.
        AddElement(document, root, ModePassword, Convert.ToBase64String(Encoding.UTF8.GetBytes(request.Password)));
        AddElement(document, root, "Token", request.Token);
        AddElement(document, root, "Path", request.Path);
        AddElement(document, root, "File", request.File);
        AddElement(document, root, "RequestXml", request.RequestXml);
        return document.OuterXml;
    }

    /// <summary>
    /// Returns false and leaves request null for blank text, a wrong root, a missing required
    /// field, an unknown mode, an empty password in Password mode, or any exception from loading
    /// the XML or decoding Base64; request is assigned only after every check passes.
    /// </summary>
    public static bool TryParseClaim(string xml, out StandbyClaimRequest request)
    {
        request = null;
        if (string.IsNullOrWhiteSpace(xml))
        {
            return false;
        }

        try
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            var root = document.DocumentElement;
            if (root is null || root.Name != ClaimMethod)
            {
                return false;
            }

            // Decoded before the checks: a missing Password element gives an empty string, which
            // decodes to an empty password, while text that is not valid Base64 throws into the
            // catch and fails the parse even for a Reconnect claim.
            var password = Encoding.UTF8.GetString(Convert.FromBase64String(ReadElement(root, ModePassword)));
            var candidate = new StandbyClaimRequest
            {
                Capability = ReadElement(root, "Capability"),
                ClaimId = ReadElement(root, "ClaimId"),
                Mode = ReadElement(root, "Mode"),
                UserName = ReadElement(root, "UserName"),
                Password = password,
                Token = ReadElement(root, "Token"),
                Path = ReadElement(root, "Path"),
                File = ReadElement(root, "File"),
                RequestXml = ReadElement(root, "RequestXml")
            };
            // Every field except Mode and Password must be non-empty; Mode is checked against the
            // two known values next, and Password only in Password mode, so a Reconnect claim may
            // carry none.
            if (candidate.Capability.Length == 0 || candidate.ClaimId.Length == 0 || candidate.UserName.Length == 0 ||
                candidate.Token.Length == 0 || candidate.Path.Length == 0 || candidate.File.Length == 0 || candidate.RequestXml.Length == 0)
            {
                return false;
            }

            if (candidate.Mode != ModePassword && candidate.Mode != ModeReconnect)
            {
                return false;
            }

            if (candidate.Mode == ModePassword && candidate.Password.Length == 0)
            {
                return false;
            }

            request = candidate;
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The reply is one empty element with four attributes, and the invocation is written in
    /// invariant culture, so 42 becomes Invocation="42". A reply built without an invocation
    /// carries 0, which ShouldWakeStartup never matches, because a winner's invocation starts at 1.
    /// </summary>
    public static string BuildReply(string claimId, bool accepted, string reason, long invocation = 0)
    {
        var document = new XmlDocument();
        var root = document.CreateElement("StandbyClaimReply");
        root.SetAttribute("ClaimId", claimId);
        root.SetAttribute("Result", accepted ? ResultAccepted : ResultRefused);
        root.SetAttribute("Reason", reason);
        root.SetAttribute("Invocation", invocation.ToString(CultureInfo.InvariantCulture));
        document.AppendChild(root);
        return document.OuterXml;
    }

    /// <summary>
    /// Overload that discards the invocation number.
    /// </summary>
    public static bool TryParseReply(string xml, out string claimId, out bool accepted, out string reason)
    {
        return TryParseReply(xml, out claimId, out accepted, out reason, out var _);
    }

    /// <summary>
    /// All outputs are reset first, so a caller sees an empty id, false, an empty reason and 0 on
    /// failure. Success needs only a StandbyClaimReply root: missing attributes read as empty
    /// strings, so accepted becomes false. An unparsable or missing Invocation leaves invocation at
    /// 0 because long.TryParse writes 0 when it fails.
    /// </summary>
    public static bool TryParseReply(string xml, out string claimId, out bool accepted, out string reason, out long invocation)
    {
        claimId = string.Empty;
        accepted = false;
        reason = string.Empty;
        invocation = 0;
        if (string.IsNullOrWhiteSpace(xml))
        {
            return false;
        }

        try
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            var root = document.DocumentElement;
            if (root is null || root.Name != "StandbyClaimReply")
            {
                return false;
            }

            claimId = root.GetAttribute("ClaimId");
            accepted = root.GetAttribute("Result") == ResultAccepted;
            reason = root.GetAttribute("Reason");
            long.TryParse(root.GetAttribute("Invocation"), NumberStyles.Integer, CultureInfo.InvariantCulture, out invocation);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Setting InnerText escapes markup characters, so a value such as RequestXml travels as text
    /// rather than as nested elements; null becomes an empty element.
    /// </summary>
    private static void AddElement(XmlDocument document, XmlElement parent, string name, string value)
    {
        var element = document.CreateElement(name);
        element.InnerText = value ?? string.Empty;
        parent.AppendChild(element);
    }

    /// <summary>
    /// Takes the first direct child of that name via XPath; a missing child gives an empty string,
    /// never null.
    /// </summary>
    private static string ReadElement(XmlElement parent, string name)
    {
        return parent.SelectSingleNode(name) is XmlNode node ? node.InnerText : string.Empty;
    }
}

/// <summary>Builds the raw Authenticate XML answer, one element per line.</summary>
public static class AuthenticateReply
{
    /// <summary>
    /// Inserts escapedUserName, passwordBase64 and port as given, so the caller must pass them
    /// already escaped; the header declares iso-8859-1 and lines end with Environment.NewLine.
    /// </summary>
    public static string Build(string escapedUserName, bool isPassword, string passwordBase64, string port, bool passwordExpired, bool claimedCore)
    {
        var crlf = Environment.NewLine;
        var xml = string.Empty;
        xml += "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + crlf;
        xml += "<Authenticate>" + crlf;
        xml += "<UserName>" + escapedUserName + "</UserName>" + crlf;
        if (isPassword)
        {
            xml += "<IsPassword>TRUE</IsPassword>" + crlf;
            // Example: isPassword true, claimedCore true, port "80" and passwordExpired false give
            // UserName, IsPassword TRUE, Port 80 and PasswordExpired FALSE lines, with no Password
            // line.
            if (!claimedCore && passwordBase64 is not null)
            {
                xml += "<Password>" + passwordBase64 + "</Password>" + crlf;
            }

            if (port is not null)
            {
                xml += "<Port>" + port + "</Port>" + crlf;
            }

            xml += passwordExpired ? "<PasswordExpired>TRUE</PasswordExpired>" + crlf : "<PasswordExpired>FALSE</PasswordExpired>" + crlf;
        }
        else
        {
            xml += "<IsPassword>FALSE</IsPassword>" + crlf;
        }

        xml += "</Authenticate>" + crlf;
        return xml;
    }
}

/// <summary>
/// Records seats for one claim in the file SeatPath names, tagging each line with the current
/// process id captured once in the constructor; _lock serialises Record and Disarm, so no line is
/// appended after Disarm returns.
/// </summary>
public sealed class StandbySeatRecorder
{
    private readonly string _path;
    private readonly int _processId;
    private readonly object _lock = new();
    private bool _armed = true;

    public StandbySeatRecorder(string workFolder, string claimId)
    {
        _path = SeatPath(workFolder, claimId);
        // The Process object is disposed right after its id is copied into an int.
        using (var process = Process.GetCurrentProcess())
        {
            _processId = process.Id;
        }
    }

    /// <summary>
    /// Example: folder "work" and claim id "abc" give work/abc.seat, joined with the platform's
    /// separator.
    /// </summary>
    public static string SeatPath(string workFolder, string claimId)
    {
        return Path.Combine(workFolder, claimId + StandbyClaimProtocol.SeatFileSuffix);
    }

    /// <summary>Appends one seat line "session owner-pid" while the recorder is armed.</summary>
    public void Record(int sessionId)
    {
        lock (_lock)
        {
            if (!_armed)
            {
                return;
            }

            // Example: session 7 in process 1234 appends the line "7 1234"; invariant formatting
            // lets ReadSeats parse it whatever the culture.
            File.AppendAllText(_path, sessionId.ToString(CultureInfo.InvariantCulture) + " " + _processId.ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
        }
    }

    public void Disarm()
    {
        lock (_lock)
        {
            _armed = false; // Stop recording; the seat file stays.
        }
    }

    /// <summary>Reads the seat lines of one claim, keeping only well-formed pairs of a positive session id and a positive owner process id.</summary>
    public static List<Tuple<int, int>> ReadSeats(string workFolder, string claimId)
    {
        var seats = new List<Tuple<int, int>>();
        var path = SeatPath(workFolder, claimId);
        if (!File.Exists(path))
        {
            return seats;
        }

        foreach (var rawLine in File.ReadAllLines(path))
        {
            // Splitting on single spaces means two spaces between the numbers yield three parts,
            // so that line is dropped; a missing file yields an empty list, and duplicate lines
            // are kept as separate entries.
            var parts = rawLine.Trim().Split(' ');
            if (parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var sessionId)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ownerProcessId)
                && sessionId > 0 && ownerProcessId > 0)
            {
                seats.Add(Tuple.Create(sessionId, ownerProcessId));
            }
        }

        return seats;
    }
}

/// <summary>Thread-safe owner of claim authority for one standby attempt: the first claim presenting the right capability wins the attempt.</summary>
public sealed class StandbyClaimGate
{
    /// <summary>
    /// The expected capability as UTF-8 bytes; it is empty when constructed with null or empty, in
    /// which case CapabilityMatches rejects every claim and no claim can ever win.
    /// </summary>
    private readonly byte[] _capability;
    /// <summary>
    /// Set only once, by the first matching TryAccept through Interlocked.CompareExchange; volatile
    /// so the getters see the published Winner.
    /// </summary>
    private volatile Winner _winner;
    /// <summary>
    /// Moves away from 0 only once, and only after a winner exists, through TryComplete or
    /// TryCancel.
    /// </summary>
    private int _end; // 0 = open, 1 = completed, 2 = cancelled.
    /// <summary>
    /// Counts every TryAccept call, rejected ones included, so invocation numbers start at 1.
    /// </summary>
    private long _invocations;

    public StandbyClaimGate(string capability)
    {
        _capability = string.IsNullOrEmpty(capability) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(capability);
    }

    /// <summary>Idle until the first accepted claim, then Accepted until completion or cancellation ends the attempt.</summary>
    public StandbyClaimState State
    {
        get
        {
            if (_winner is null)
            {
                return StandbyClaimState.Idle;
            }

            // Idle is decided from _winner first; _end can be nonzero only when a winner exists,
            // because both end methods check _winner before writing.
            switch (Volatile.Read(ref _end))
            {
                case 1:
                    return StandbyClaimState.Completed;
                case 2:
                    return StandbyClaimState.Cancelled;
                default:
                    return StandbyClaimState.Accepted;
            }
        }
    }

    /// <summary>The id of the attempt's winning claim, or empty while none has won.</summary>
    public string ClaimId
    {
        get
        {
            // Reads the volatile field once, so the null check and the id come from the same
            // object.
            var winner = _winner;
            return winner is null ? string.Empty : winner.ClaimId;
        }
    }

    /// <summary>The invocation of the winning claim (0 while none has won).</summary>
    public long WinnerInvocation
    {
        get
        {
            var winner = _winner;
            return winner is null ? 0 : winner.Invocation;
        }
    }

    /// <summary>
    /// For callers that do not need the invocation number; the counter still advances.
    /// </summary>
    public StandbyClaimDecision TryAccept(string presentedCapability, string claimId)
    {
        return TryAccept(presentedCapability, claimId, out _);
    }

    /// <summary>Decides one presented claim: each call takes the next invocation number; a capability mismatch is rejected, the first matching claim wins, a later one with the winner's id is a duplicate delivery and any other loses.</summary>
    public StandbyClaimDecision TryAccept(string presentedCapability, string claimId, out long invocation)
    {
        // The counter advances before the capability check, so rejected calls consume numbers: if
        // calls 1 and 2 are rejected, the first matching claim gets invocation 3.
        invocation = Interlocked.Increment(ref _invocations);
        if (!CapabilityMatches(presentedCapability))
        {
            return StandbyClaimDecision.CapabilityRejected;
        }

        var candidate = new Winner(claimId, invocation);
        // Only one concurrent caller can swap null for its candidate; the others get the existing
        // Winner back and compare claim ids.
        var winner = Interlocked.CompareExchange(ref _winner, candidate, null);
        if (winner is null)
        {
            return StandbyClaimDecision.Accepted;
        }

        // Example: claim "a" wins; a later "a" gets DuplicateDelivery with a fresh invocation
        // number that differs from the winner's, and "b" gets AlreadyClaimed, neither changing the
        // gate.
        return winner.ClaimId == claimId ? StandbyClaimDecision.DuplicateDelivery : StandbyClaimDecision.AlreadyClaimed;
    }

    /// <summary>True when the reply parses and names both the winning claim id and the winning invocation.</summary>
    public bool ShouldWakeStartup(string replyXml)
    {
        // False when no winner exists or the reply fails to parse; Result and Reason are ignored,
        // so even a Refused reply wakes startup if its id and invocation match the winner.
        var winner = _winner;
        return winner is not null && StandbyClaimProtocol.TryParseReply(replyXml, out var replyClaimId, out var _, out var _, out var replyInvocation)
            && replyInvocation == winner.Invocation && replyClaimId == winner.ClaimId;
    }

    /// <summary>Ends an accepted attempt as completed; true only for the first end.</summary>
    public bool TryComplete()
    {
        // Fails before any claim has won, or when the attempt already ended either way; of racing
        // TryComplete and TryCancel calls exactly one succeeds.
        return _winner is not null && Interlocked.CompareExchange(ref _end, 1, 0) == 0;
    }

    /// <summary>
    /// Same rule as TryComplete, but ends the attempt as cancelled with _end set to 2.
    /// </summary>
    public bool TryCancel()
    {
        return _winner is not null && Interlocked.CompareExchange(ref _end, 2, 0) == 0;
    }

    /// <summary>Constant-time byte comparison of the presented capability.</summary>
    private bool CapabilityMatches(string presentedCapability)
    {
        // An unset expected capability or an empty presented one never matches.
        if (_capability.Length == 0 || string.IsNullOrEmpty(presentedCapability))
        {
            return false;
        }

        var presented = Encoding.UTF8.GetBytes(presentedCapability);
        // Loops over the longer length, padding the shorter with zero bytes, and folds the length
        // difference into the result. Example: expected "ab" and presented "ab" followed by a zero
        // byte agree over all three bytes, but 2 ^ 3 = 1 keeps the difference nonzero.
        var maxLength = Math.Max(_capability.Length, presented.Length);
        var difference = _capability.Length ^ presented.Length;
        for (var index = 0; index < maxLength; index++)
        {
            var expectedByte = index < _capability.Length ? _capability[index] : (byte)0;
            var presentedByte = index < presented.Length ? presented[index] : (byte)0;
            difference |= expectedByte ^ presentedByte;
        }

        return difference == 0;
    }

    /// <summary>A decided claim: its wire id and the acting invocation that won the slot.</summary>
    private sealed class Winner
    {
        internal Winner(string claimId, long invocation)
        {
            ClaimId = claimId;
            Invocation = invocation;
        }

        /// <summary>
        /// Both properties are read-only, so a Winner read from _winner can be used without
        /// locking.
        /// </summary>
        internal string ClaimId { get; }

        internal long Invocation { get; }
    }
}
