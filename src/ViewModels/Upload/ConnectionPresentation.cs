using System.Globalization;

using Valdazo.Services;
using Valdazo.Services.Upload;

namespace Valdazo.ViewModels.Upload;

/// <summary>
/// What the connection list and the connection form need to show about one
/// connection, in one place, so the two agree on it. Everything here is text:
/// the view decides where it is set, this decides what it says.
/// </summary>
/// <param name="Title">What the connection is called in its own voice.</param>
/// <param name="HostLine">
/// The host the connection actually uses - its own when it has one, its
/// preset's when it does not.
/// </param>
/// <param name="Summary">
/// Protocol · host:port, normally; short of a host, the protocol alone rather
/// than a dangling separator.
/// </param>
/// <param name="IsEdited">
/// Whether a preset's connection overrides any of the preset's settings. A
/// custom connection, or a preset without a connection, is not marked.
/// </param>
/// <param name="ListAccountTag">
/// How the connection reads in the list: its own credential account for a
/// copy, the one word it is allowed for a copy without one, nothing otherwise.
/// </param>
/// <param name="FormKindTag">
/// How the form says what kind of connection it is editing.
/// </param>
public sealed record ConnectionLook(
    string Title,
    string HostLine,
    string Summary,
    bool IsEdited,
    string? ListAccountTag,
    string FormKindTag);

public static class ConnectionPresentation
{
    public static ConnectionLook Describe(
        StockConnection? connection, StockPreset? preset, bool isCopy, UiText text)
    {
        var defaults = ConnectionSettingsResolver.DefaultsOf(preset);
        // With no connection there are no overrides, so every setting falls back to the preset's
        // defaults.
        var overrides = connection?.Overrides ?? new StockConnectionOverrides();

        var host = ConnectionSettingsResolver.NormalizeHost(overrides.Host ?? defaults.Host);
        var protocol = overrides.Protocol ?? defaults.Protocol;
        // The default port is looked up for the resolved protocol, so overriding only the protocol
        // also moves the port to that protocol's default.
        var port = overrides.Port ?? ConnectionSettingsResolver.DefaultPort(defaults, protocol);

        var protocolLabel = protocol.ToString().ToUpperInvariant();
        // Without a host the line is the protocol alone. Otherwise it is protocol, separator and
        // host:port, with the port written in invariant culture.
        var summary = host.Length == 0
            ? protocolLabel
            : $"{protocolLabel} · {host}:{port.ToString(CultureInfo.InvariantCulture)}";

        var account = connection?.AccountName;
        var hasAccount = !string.IsNullOrWhiteSpace(account);

        // The list tag appears only for a copy: its account name when that is not blank or
        // whitespace, otherwise the plain copy word.
        var tag = isCopy
            ? hasAccount ? account : text["Stocks_TagCopy"]
            : null;

        // Without a preset the connection is custom, whatever isCopy says. A copy with an account
        // names that account in the form's tag.
        var kind = preset is null
            ? text["Stocks_TagCustom"]
            : isCopy
                ? hasAccount ? text.Format("Stocks_TagCopyFormat", account!) : text["Stocks_TagCopy"]
                : text["Stocks_TagPreset"];

        // Overrides are compared by value with an empty set, so a preset connection whose
        // overrides were all cleared no longer reads as edited.
        var edited = preset is not null
                     && connection is not null
                     && connection.Overrides != new StockConnectionOverrides();

        // The resolved host fills HostLine, and the protocol-and-port line fills Summary.
        return new ConnectionLook(
            Title(connection, preset, text), host, summary, edited, tag, kind);
    }

    public static string Title(StockConnection? connection, StockPreset? preset, UiText text)
    {
        var name = ConnectionSettingsResolver.Name(connection, preset);
        // A connection with no name from either itself or its preset shows as a new server.
        return name ?? text["Stocks_NewServer"];
    }
}

/// <summary>
/// What a connection test result says about itself, in words.
/// </summary>
public static class ConnectionTestText
{
    /// <summary>
    /// The one-liner a settings form carries between its connection tests,
    /// from the stored result. No test yet reads as never tested.
    /// </summary>
    public static string Format(StockConnectionTest? test, UiText text)
    {
        if (test is null)
        {
            return text["Stocks_LastTestNone"];
        }

        // The stored time is turned to local time and written as a short date and time in the UI
        // language.
        var when = test.At.ToLocalTime().ToString("g", text.Language);
        return test.Outcome switch
        {
            ConnectionTestOutcome.Ok => text.Format("Stocks_LastTestOkFormat", when),
            ConnectionTestOutcome.Warning => text.Format("Stocks_LastTestWarningFormat", when),
            _ => WithDetail(text.Format(
                "Stocks_LastTestFailedFormat",
                when,
                StepText(test.Step, text)), test.Detail),
        };
    }

    /// <summary>
    /// What a test says when it is run: a line in the owner's voice.
    /// </summary>
    public static string ToastMessage(ConnectionTestResult result, UiText text)
        => result.Outcome switch
        {
            ConnectionTestOutcome.Ok => text["Stocks_TestToastOk"],
            ConnectionTestOutcome.Warning => text["Stocks_TestToastWarning"],
            _ => WithDetail(text.Format("Stocks_TestToastFailedFormat", StepText(result.Step, text)), result.Detail),
        };

    /// <summary>
    /// Where a test stopped, as the owner would say it. A failure before any
    /// step ran - the host name missing, say - reads as the connection failing
    /// rather than naming a step there was none of.
    /// </summary>
    private static string StepText(ConnectionTestStep? step, UiText text)
        => step is null or ConnectionTestStep.Delete
            ? text["Stocks_Status_Failed"]
            : text["Stocks_Step_" + step];

    /// <summary>
    /// Appends the failure detail, when there is any, after the message.
    /// </summary>
    private static string WithDetail(string message, string? detail)
        => string.IsNullOrWhiteSpace(detail) ? message : message + " " + detail;
}
