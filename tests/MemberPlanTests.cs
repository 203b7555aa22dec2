/*
 * Tests of member and plan rules run through Harness.Core with no device attached. The first test
 * walks one member through registration, edit, renewal, suspension and deletion, with the
 * rejection messages for duplicate cards, changed ids, earlier expiry and reused ids. The second
 * test creates plans in each duration unit, sets and falls back the default plan, and uses a
 * visits plan to check points on save and renewal. It also covers manual point adjustment,
 * deleting a plan that is in use versus one that is not, and a simulated entry that is not counted
 * twice for the same event. JsonList.As turns JSON arrays in replies into lists of dictionaries
 * for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class MemberPlanTests
{
    /// <summary>
    /// originalId empty marks a new registration and originalId equal to id marks an edit. An empty
    /// card gives the face method; otherwise the card method is used.
    /// </summary>
    internal static object Member(string id, string plan = "30", string card = "", string original = "", string amount = "")
    {
        return new { id, originalId = original, name = "Rana Aziz", phone = "0750 555 0101", methods = card == "" ? new[] { "face" } : new[] { "card" }, card, start = "2026-01-01T08:00", end = "2027-01-01T08:00", plan, deviceIds = new string[0], amount, currency = "IQD", planReason = "Upgrade" };
    }

    [Fact]
    public void MemberRegisterEditRenewSuspendDelete()
    {
        using (var h = new Harness())
        {
            // A first save with an amount yields the registration flag and one receipt with the
            // action "Registration".
            var saved = h.Core("/api/member/save", Member("1001", card: "777001", amount: "25000"));
            Assert.Equal(true, saved["registration"]);
            Assert.Equal("Registration", h.Db.receipts.Single().action);
            // Card 777001 is already held by 1001, so a second member cannot take it.
            Assert.Equal("This card belongs to another member.", Assert.Throws<Exception>(() => h.Core("/api/member/save", Member("1002", card: "777001"))).Message);
            h.Core("/api/member/save", Member("1001", card: "777001", original: "1001"));
            // Saving id 1003 with originalId 1001 is an attempt to rename and is refused.
            Assert.Equal("Member ID cannot be changed after registration.", Assert.Throws<Exception>(() => h.Core("/api/member/save", Member("1003", original: "1001"))).Message);
            var m = h.Db.members.Single();
            // An expiry in the past makes the next renewal count from now: the assertion below
            // expects about 30 days from now, within 0.1 days.
            m.end = "2020-01-01T08:00";
            h.Core("/api/member/renew", new { id = "1001", plan = "30", amount = "10", currency = "USD" });
            Assert.InRange((DateTime.ParseExact(m.end, "yyyy-MM-ddTHH:mm", null) - DateTime.Now).TotalDays, 29.9, 30.1);
            Assert.Equal("Renewal", h.Db.receipts.Last().action);
            // A custom plan sets the expiry to the given end exactly.
            h.Core("/api/member/renew", new { id = "1001", plan = "custom", end = "2031-05-05T10:00" });
            Assert.Equal("2031-05-05T10:00", m.end);
            // 2030 is earlier than the 2031 expiry just set, so this renewal is refused.
            Assert.Contains("later than the current expiry", Assert.Throws<Exception>(() => h.Core("/api/member/renew", new { id = "1001", plan = "custom", end = "2030-01-01T10:00" })).Message);
            h.Core("/api/member/suspend", new { id = "1001" });
            Assert.Equal("Suspended", h.Core("/api/state", new { })["members"].As()[0]["status"]);
            // A second suspend call on the same member lifts the suspension.
            h.Core("/api/member/suspend", new { id = "1001" });
            Assert.False(m.suspended);
            h.Core("/api/member/delete", new { id = "1001" });
            Assert.Empty(h.Db.members);
            // After 1001 is deleted, the next suggested id is 1002, and the assertion after this
            // shows that 1001 still cannot be registered again.
            Assert.Equal("1002", h.Core("/api/state", new { })["nextMemberId"]);
            Assert.Equal("This member ID already exists.", Assert.Throws<Exception>(() => h.Core("/api/member/save", Member("1001"))).Message);
        }
    }

    [Fact]
    public void PlansVisitsAndSimulatedEntry()
    {
        using (var h = new Harness())
        {
            // Saves a plan through the route and returns the id the server gave it.
            string Plan(string name, string unit, string duration) => (string)((Dictionary<string, object>)h.Core("/api/plan/save", new { name, unit, duration, price = "15.5", currency = "USD" })["plan"])["id"];
            Plan("Ten days", "days", "10"); var months = Plan("Quarter", "months", "3"); Plan("Two years", "years", "2");
            var visits = Plan("Twelve visits", "visits", "12");
            // Two years is accepted above, while eleven years is refused with the general duration
            // message.
            Assert.Equal("Choose a valid plan duration or visit count.", Assert.Throws<Exception>(() => Plan("Too long", "years", "11")).Message);
            h.Core("/api/plan/create", new { name = "Week", unit = "days", duration = "7" });
            h.Core("/api/defaults", new { plan = months });
            Assert.Equal(months, h.Db.defaultPlan);
            h.Core("/api/member/save", Member("1001", plan: visits));
            var m = h.Db.members.Single();
            // A visits plan makes the member points-based, with the visit count of 12 as the
            // balance.
            Assert.True(m.isPoints); Assert.Equal(12, m.pointsRemaining);
            // Renewing on the same visits plan adds another 12: 12 + 12 = 24.
            h.Core("/api/member/renew", new { id = "1001", plan = visits });
            Assert.Equal(24, m.pointsRemaining);
            Assert.Contains("reason", Assert.Throws<Exception>(() => h.Core("/api/points/adjust", new { memberId = "1001", delta = "-4", reason = "" })).Message);
            // 24 − 4 = 20. The adjustment is taken only with a non-empty reason.
            Assert.Equal(20, h.Core("/api/points/adjust", new { memberId = "1001", delta = "-4", reason = "Guest visits" })["remaining"]);
            h.Core("/api/plan/delete", new { id = visits });
            // The visits plan is still in use by 1001, so deleting it only archives it.
            Assert.True(h.Db.plans.Single(p => p.id == visits).archived);
            // The quarter plan has no members, so it is removed, and the default that pointed at
            // it falls back to "30".
            h.Core("/api/plan/delete", new { id = months });
            Assert.DoesNotContain(h.Db.plans, p => p.id == months);
            Assert.Equal("30", h.Db.defaultPlan);
            var test = h.Core("/api/mobile/test-member", new { });
            var id = (string)test["memberId"];
            // One test entry leaves 29, so the test member started with 30 points.
            Assert.Equal(29, h.Core("/api/points/test-entry", new { memberId = id, eventId = "event-0001", kind = "entry" })["remaining"]);
            var again = h.Core("/api/points/test-entry", new { memberId = id, eventId = "event-0001", kind = "entry" });
            // A repeated eventId is reported as a duplicate and takes no further point.
            Assert.Equal(true, again["duplicate"]); Assert.Equal(29, again["remaining"]);
        }
    }
}

static class JsonList
{
    /// <summary>
    /// Casts each element of a JSON array reply to a dictionary. An element of any other type
    /// throws when the list is built.
    /// </summary>
    internal static List<Dictionary<string, object>> As(this object value) { return ((System.Collections.IEnumerable)value).Cast<Dictionary<string, object>>().ToList(); }
}
