namespace Welsabex.App.Shell {
    using System;
    using Welsabex.Boundary;

    /// <summary>
    /// When a clear recomputed against the channel still shows the request the player decided
    /// on, and when the reason beneath it has changed since they read the words they pressed.
    /// Kept beside the shell and free of any host, like every other shell decision here, so the
    /// promise &#8212; an answer is never sent to a request that is not the one on screen, and
    /// never against words the player did not see &#8212; is tested rather than asserted.
    /// </summary>
    public static class DropRequestShown {
        /// <summary>
        /// Whether the request on the channel is still the one the player saw &#8212; the same drop
        /// question (the scheduled ask revealed or revised into an immediate one is a different
        /// request, and the dated question a revision or a snooze answers never is) and, for an
        /// immediate ask, the same words: both names, and whether the due line the panel reads is
        /// still there (details omitted counts as unchanged &#8212; no offer can be open without
        /// both).
        /// </summary>
        public static bool Same(HeadsUpDropRequest shown, HeadsUpDropRequest now) {
            ArgumentNullException.ThrowIfNull(shown);
            ArgumentNullException.ThrowIfNull(now);
            // Each shown case accepts only its matching current case. A Request must keep both
            // Then and DueAt, any Ask matches an Ask, and a secured request never counts as the
            // same. The reason check runs only once the case matches.
            return shown.Match(
                        request: was => now is HeadsUpDropRequest.Request isNow && isNow.Then == was.Then
                                        && isNow.DueAt == was.DueAt,
                        ask: () => now is HeadsUpDropRequest.Ask,
                        unreadable: _ => false)
                   && SameReason(shown.Details, now.Details);
        }

        /// <summary>
        /// Missing details on either side count as an unchanged reason. Reason is compared only
        /// when both details are present.
        /// </summary>
        private static bool SameReason(HeadsUpDropRequestDetails shown, HeadsUpDropRequestDetails now) =>
            shown is null || now is null || shown.Reason == now.Reason;
    }
}
