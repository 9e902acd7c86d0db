using System;

namespace ItemManiaAutoRelist {
internal enum DashboardNotificationKind {
    Information,
    Success,
    Warning,
    Transaction
}

internal sealed class DashboardNotificationSnapshot {
}

internal static class DashboardNotificationPolicy {
}
}
