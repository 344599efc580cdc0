namespace Welsabex.App.Shell;

/// <summary>
/// One labelled row on the Connect sheet, a label beside the value the user needs to read or copy.
/// </summary>
public sealed record ConnectFormRow(string Label, string Value, string CopyTitle, string CopyAccessibleName, ConnectSheetCopied Item);
