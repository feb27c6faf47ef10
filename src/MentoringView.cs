/*
 * Turns the squad's mentoring data into scene objects for the screen. Now reviews each existing
 * group through MentoringRules, and NowGroup builds the group line and one reason per mentee.
 * Proposal does the same for a MentoringResult and adds leftover and move-up notes. Arrivals sorts
 * sent groups on their own. Every text goes through the callback t, so wording is fixed in the
 * current language when the scene is built. Passes strips the "MentorStrength" prefix from reason
 * keys to get bare trait names, and Word puts the prefix back to look a trait up.
 */
using System.Globalization;

namespace TrainingAssistant;

/// <summary>The shape of the mentoring screen, built once from what's settled, with the words.</summary>
internal static class MentoringView {
    /// <summary>How many days a sent group with youth players in it stays among the arrivals.</summary>
    private const int WaitingDays = 7;

    /// <summary>What the squad's mentoring looks like right now, with a reason under everything.</summary>
    public static MentoringScene Now(IReadOnlyList<MentoringCandidate> everyone,
        IReadOnlyList<(string Name, IReadOnlyList<long> Players)> current, Func<string, object[], string> t) {
        // When a Person appears more than once, the first candidate wins, so ToDictionary never
        // meets a duplicate key.
        var byPerson = everyone.GroupBy(c => c.Person).ToDictionary(g => g.Key, g => g.First());
        var groups = new List<SceneGroup>();
        var harmed = 0;
        var weak = 0;
        foreach (var (name, players) in current) {
            // Players missing from everyone are dropped before review. A null review leaves the
            // group out of the scene and out of the harmed and weak counts.
            var review = MentoringRules.Review(players.Where(byPerson.ContainsKey).Select(id => byPerson[id]).ToList());
            if (review is null) {
                continue;
            }
            if (review.Verdict == MentoringVerdict.Harmful) {
                harmed++;
            }
            if (review.Verdict == MentoringVerdict.Weak) {
                weak++;
            }
            groups.Add(NowGroup(name, review, t));
        }
        // True when fewer than half the candidates have Hidden set. For example, 3 hidden of 10
        // gives 6 < 10, which is true, while 5 of 10 gives 10 < 10, which is false.
        var fallback = everyone.Count(c => c.Hidden is not null) * 2 < everyone.Count;
        var inGroups = new HashSet<long>(current.SelectMany(g => g.Players));
        // inGroups holds every current player, including those in groups skipped for a null
        // review. Take(1) keeps at most one unplaced candidate whose BestOf includes "Overall".
        var alone = everyone.Where(c => !inGroups.Contains(c.Person) && MentoringRules.BestOf(c, everyone, fallback).Contains("Overall"))
            .Take(1)
            .Select(c => new SceneNote(c, T(t, "MentorAloneLine", T(t, "MentorBestOverall")), T(t, "MentorAloneWhy")))
            .ToList();
        var count = groups.Count;
        // Checked in order: no groups, all harmful, some harmful, none harmful. For example, 3
        // reviewed groups with 1 harmful gives MentorNowSomeHarmOne with 3.
        var title = count == 0 ? T(t, "MentorNowEmpty")
            : harmed == count ? (count == 1 ? T(t, "MentorNowAllHarmOne") : T(t, "MentorNowAllHarm", count))
            : harmed > 0 ? (harmed == 1 ? T(t, "MentorNowSomeHarmOne", count) : T(t, "MentorNowSomeHarm", harmed, count))
            : (count == 1 ? T(t, "MentorNowNoHarmOne") : T(t, "MentorNowNoHarm", count));
        // Harm outranks weakness, so the weak reason appears only when no group is harmful.
        var reason = new List<string> { T(t, harmed > 0 ? "MentorNowReasonHarm" : weak > 0 ? "MentorNowReasonWeak" : "MentorNowReasonFine") };
        if (alone.Count > 0) {
            reason.Add(T(t, "MentorNowReasonAlone", alone[0].Player.Name, T(t, "MentorBestOverall")));
        }
        // A scene built for the groups in place never carries leftovers or move-up notes.
        return new MentoringScene(title, string.Join(" ", reason), groups, alone, [], fallback, null);
    }

    /// <summary>Why one existing group is still in place, in the words the club uses everywhere else.</summary>
    private static SceneGroup NowGroup(string name, MentoringReview review, Func<string, object[], string> t) {
        var group = review.Group;
        var mentor = group.Mentor;
        var passes = Passes(group.ReasonKeys);
        var players = new List<ScenePlayer>();
        var problems = new List<(MentoringCandidate Mentee, IReadOnlyList<string> Keys)>();
        // Losses is read by the same index as Mentees, so the two lists must stay aligned.
        for (var i = 0; i < group.Mentees.Count; i++) {
            var mentee = group.Mentees[i];
            var effect = MentoringRules.EffectOf(mentor, mentee, group.Fallback);
            var blocked = MentoringRules.Blocked(mentor, mentee, group.Fallback);
            if (blocked.Count > 0) {
                problems.Add((mentee, blocked));
            }
            // Each pull aimed at this mentee is reported as a risk coming from its From player
            // rather than from the mentor.
            var pulls = review.Pulls.Where(p => p.To.Person == mentee.Person).ToList();
            var reasons = new List<string>();
            var gains = MentoringRules.Gains(mentor, mentee, group.Fallback);
            if (gains.Count > 0) {
                reasons.Add(T(t, "MentorWhyGains", List(t, gains)));
            }
            if (blocked.Count > 0) {
                reasons.Add(T(t, "MentorWhyRisk", List(t, blocked), mentor.Name));
            }
            foreach (var pull in pulls) {
                reasons.Add(T(t, "MentorWhyRisk", List(t, pull.Traits), pull.From.Name));
            }
            // Traits already reported as blocked by the mentor are removed so they are not listed
            // again as losses.
            var losses = group.Losses[i].Except(blocked).ToList();
            if (losses.Count > 0) {
                reasons.Add(T(t, "MentorWhyLosses", List(t, losses)));
            }
            if (reasons.Count == 0) {
                reasons.Add(T(t, "MentorWhyLittle"));
            }
            // means collects the mentor's blocked traits plus pulled traits. If there are any, the
            // player is flagged and shows them; otherwise the player shows the group's passed
            // traits, capitalised.
            var means = blocked.Concat(pulls.SelectMany(p => p.Traits)).Distinct().ToList();
            var shown = (means.Count > 0 ? means : passes).Select(k => Cap(Word(t, k))).ToList();
            players.Add(new ScenePlayer(mentee, effect, means.Count > 0, shown, string.Join(" ", reasons)));
        }
        var firstPull = review.Pulls.FirstOrDefault();
        // Priority runs: several problem mentees (their traits merged), one problem mentee, the
        // first pull, a weak verdict, then a good one. Only the first pull is ever named here.
        var problem = problems.Count > 1 ? T(t, "MentorProblemBoth", List(t, problems.SelectMany(p => p.Keys).Distinct().ToList()))
            : problems.Count == 1 ? T(t, "MentorProblemOne", problems[0].Mentee.Name, List(t, problems[0].Keys))
            : firstPull is not null ? T(t, "MentorProblemOne", firstPull.To.Name, List(t, firstPull.Traits))
            : review.Verdict == MentoringVerdict.Weak ? T(t, "MentorProblemWeak")
            : T(t, "MentorProblemGood");
        var why = new List<string> { T(t, "MentorWhyMarks", mentor.HierarchyWord) };
        if (passes.Count > 0) {
            why.Add(T(t, "MentorWhyPasses", List(t, passes)));
        }
        foreach (var (mentee, keys) in problems) {
            why.Add(T(t, "MentorWhyBelow", mentee.Name, List(t, keys)));
        }
        // The first flag is set for any verdict other than Good. The second is set only when the
        // mentor blocks at least one mentee.
        return new SceneGroup(name, mentor, problem, review.Verdict != MentoringVerdict.Good, problems.Count > 0,
            string.Join(" ", why), passes, players, firstPull);
    }

    /// <summary>The groups the tutor is proposing, with a reason for the mentor and for every player.</summary>
    public static MentoringScene Proposal(IReadOnlyList<MentoringCandidate> everyone, MentoringResult result,
        IReadOnlyList<(string Name, IReadOnlyList<long> Players)> current, bool sub20, Func<string, object[], string> t) {
        // The words read in the language being used now, so they come in here rather than being stored with the result.
        var groups = result.Groups.Select(g => new SceneGroup(T(t, "MentorGroupName", g.Mentor.Name), g.Mentor,
            Best(t, g, everyone), false, false, Why(t, g), Passes(g.ReasonKeys),
            g.Mentees.Select((m, i) => new ScenePlayer(m, MentoringRules.EffectOf(g.Mentor, m, g.Fallback), false,
                Passes(g.ReasonKeys).Select(k => Cap(Word(t, k))).ToList(),
                string.Join(" ", new[] { T(t, "MentorWhyAge", m.Age), MentoringRules.Gains(g.Mentor, m, g.Fallback) is { Count: > 0 } gains ? T(t, "MentorWhyGains", List(t, gains)) : T(t, "MentorWhyLittle"), g.Losses[i].Count > 0 ? T(t, "MentorWhyLosses", List(t, g.Losses[i])) : null, m.Youth ? T(t, "MentorWhyMoveUp", m.Team) : null }.OfType<string>()))).ToList(), null))
            .ToList();
        // placed counts mentees across all groups. For example, groups of 3 and 2 give
        // MentorProposalTitle with 2 and 5.
        var placed = groups.Sum(g => g.Mentees.Count);
        var title = groups.Count == 0 ? T(t, "MentorProposalEmpty")
            : groups.Count == 1 ? T(t, "MentorProposalTitleOne", placed)
            : T(t, "MentorProposalTitle", groups.Count, placed);
        var inToday = new HashSet<long>(current.SelectMany(g => g.Players));
        // Only leftovers who sit in a group today get a note. The short text uses the reason key
        // with "Short" appended.
        var leftovers = result.Leftovers
            .Where(l => inToday.Contains(l.Player.Person))
            .Select(l => new SceneNote(l.Player, T(t, $"{l.ReasonKey}Short"), T(t, l.ReasonKey)))
            .ToList();
        // Every placed youth mentee gets a note showing its Team.
        var notes = groups.SelectMany(g => g.Mentees).Where(m => m.Player.Youth)
            .Select(m => new SceneNote(m.Player, m.Player.Team, T(t, "MentorWhyMoveUp", m.Player.Team)))
            .ToList();
        return new MentoringScene(title, T(t, sub20 ? "MentorProposalReasonSub20" : "MentorProposalReason"),
            groups, [], leftovers, result.Fallback, notes);
    }

    /// <summary>The short line under a proposed mentor: what they are best at, or what they pass on.</summary>
    private static string Best(Func<string, object[], string> t, MentoringGroup group, IReadOnlyList<MentoringCandidate> everyone) {
        var passes = Passes(group.ReasonKeys);
        // The first BestOf entry wins and is looked up as "MentorBest" plus its name. Otherwise
        // the line falls back to passed traits, then to the steady wording.
        var best = MentoringRules.BestOf(group.Mentor, everyone, group.Fallback);
        return best.Count > 0 ? T(t, "MentorBest" + best[0])
            : passes.Count > 0 ? T(t, "MentorShortPasses", List(t, passes))
            : T(t, "MentorShortSteady");
    }

    /// <summary>Why the proposed mentor leads the group.</summary>
    private static string Why(Func<string, object[], string> t, MentoringGroup group) {
        var passes = Passes(group.ReasonKeys);
        var why = new List<string> { T(t, "MentorWhyTutor", group.Mentor.Label, group.Mentor.HierarchyWord) };
        if (passes.Count > 0) {
            why.Add(T(t, "MentorWhyPasses", List(t, passes)));
        }
        // Fallback groups get the label-based wording instead of the usual one.
        why.Add(T(t, group.Fallback ? "MentorWhySafeLabel" : "MentorWhySafe"));
        return string.Join(" ", why);
    }

    /// <summary>
    /// Keys without the "MentorStrength" prefix are ignored. "MentorStrengthX" becomes "X".
    /// </summary>
    private static List<string> Passes(IReadOnlyList<string> reasonKeys) =>
        reasonKeys.Where(k => k.StartsWith("MentorStrength", StringComparison.Ordinal))
            .Select(k => k["MentorStrength".Length..]).ToList();

    private static string Word(Func<string, object[], string> t, string trait) =>
        T(t, "MentorStrength" + trait);

    /// <summary>
    /// A single word is returned as is. Otherwise every word but the last is joined with commas and
    /// handed to MentorAnd with the last word, so [A, B, C] gives MentorAnd("A, B", "C").
    /// </summary>
    private static string List(Func<string, object[], string> t, IReadOnlyList<string> traits) {
        var words = traits.Select(k => Word(t, k)).ToList();
        return words.Count == 1 ? words[0] : T(t, "MentorAnd", string.Join(", ", words.Take(words.Count - 1)), words[^1]);
    }

    /// <summary>
    /// Only the first character is upper-cased, using the invariant culture, and an empty string is
    /// returned unchanged.
    /// </summary>
    private static string Cap(string word) => word.Length == 0 ? word : char.ToUpperInvariant(word[0]) + word[1..];

    /// <summary>
    /// The params array is handed straight to t, so a call with no values passes an empty array.
    /// </summary>
    private static string T(Func<string, object[], string> t, string key, params object[] values) => t(key, values);

    /// <summary>Sorts the sent groups: those of senior players only land in both lists, those with youth
    /// players only in the second, and only while they are recent.</summary>
    public static (List<MentoringWaiting>, List<MentoringWaiting>) Arrivals(IReadOnlyList<MentoringWaiting> waiting,
        IReadOnlyDictionary<long, bool> youth, IReadOnlySet<long> inGroups, DateOnly today) {
        var settled = new List<MentoringWaiting>();
        var shown = new List<MentoringWaiting>();
        foreach (var entry in waiting) {
            // An entry counts as dated only when Sent parses with the invariant culture and today
            // is set. A default today makes every entry undated, so no date filter applies to it.
            var dated = DateOnly.TryParse(entry.Sent, CultureInfo.InvariantCulture, DateTimeStyles.None, out var sent)
                && today != default;
            // Entries sent after today are left out of both lists.
            if (dated && today < sent) {
                continue;
            }
            // Entries with any player who is missing from youth or already in a group are dropped.
            // This also ensures the youth[p] lookup below always finds its key.
            if (entry.Players.Any(p => !youth.ContainsKey(p) || inGroups.Contains(p))) {
                continue;
            }
            // All-senior entries go into both lists whatever their age. Entries with any youth
            // player go into shown only when undated or at most WaitingDays old, so an entry sent
            // 7 days ago stays and one sent 8 days ago drops.
            if (entry.Players.All(p => !youth[p])) {
                settled.Add(entry);
                shown.Add(entry);
            } else if (!dated || today.DayNumber - sent.DayNumber <= WaitingDays) {
                shown.Add(entry);
            }
        }
        return (settled, shown);
    }
}
