namespace Welsabex.App.Shell;

using System;

/// <summary>
/// A single free-text field a confirmation sentence can carry inline,
/// owned by the app that raised the prompt. The shell folds in whatever
/// constraints serve its own invariants and composes each field's
/// accepted characters with those constraints before the user may submit.
/// </summary>
/// <param name="Placeholder">The greyed-out hint shown while the field is empty.</param>
/// <param name="MaxLength">The longest text the field accepts, or <c>null</c> for unlimited.</param>
/// <param name="Text">The text the field opens with — empty for a fresh prompt.</param>
/// <param name="Accepts">The characters the field's own constraint lets through — the shell folds it in beside its constraints, so a character no constraint admits is rejected as typed; <c>null</c> accepts the shell's base set</param>
public sealed record NoteField(
    string Placeholder,
    int? MaxLength = null,
    string Text = "",
    Func<string, string, bool>? Accepts = null);
