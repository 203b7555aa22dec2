/*
 * Resolves which pages a role may open, from the role and an optional stored page list, and
 * answers per-page checks for a signed-in session. Admins pass every check.
 */
using System;
using System.Linq;
static class GymPagePermissions
{
    internal static readonly string[] Pages = new[] { "add", "search", "plans", "accounting", "doors", "archive", "history" };
    internal static string[] Effective(string role, string[] stored)
    {
        if (role == "admin") return Pages.ToArray();
        // Filters against Pages, so unknown names are dropped and the order follows Pages. An
        // empty array grants nothing, while null falls through to the role defaults.
        if (stored != null) return Pages.Where(p => stored.Contains(p, StringComparer.Ordinal)).ToArray();
        if (role == "operator") return new[] { "add", "search", "plans", "archive" };
        if (role == "supervisor") return new[] { "search", "plans", "doors", "archive" };
        if (role == "reading") return new[] { "search", "plans", "accounting", "history", "archive" };
        if (role == "user") return new[] { "search", "archive" };
        return new string[0];
    }
    /// <summary>
    /// "home" is allowed for every non-null session.
    /// </summary>
    internal static bool Has(Session user, string page) { return user != null && (page == "home" || user.role == "admin" || (user.permissions ?? new string[0]).Contains(page, StringComparer.Ordinal)); }
    internal static bool Any(Session user, params string[] pages) { return pages.Any(p => Has(user, p)); }
    internal static bool CanSuspend(Session user)
    {
        // With explicit permissions, suspending needs "add". Otherwise only a supervisor who also
        // holds "doors" may suspend.
        return user != null && (user.role == "admin" || (user.permissionsExplicit ? Has(user, "add") : user.role == "supervisor" && Has(user, "doors")));
    }
}
