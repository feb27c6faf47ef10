/*
 * Picks mentoring groups, reviews existing ones and ranks mentors by comparing players on a fixed
 * array of weighted personality traits built by Traits. Suggest filters the squad and decides once
 * whether everyone is judged by label and determination alone, the fallback flag. It then sorts
 * eligible mentors by weighted strength, fills each group with the highest-potential younger
 * players that mentor fits, and gives a reason for every player left out. Fits, Balance and
 * Blocked compare two trait arrays index by index, so every comparison within one call uses the
 * same fallback flag. The Parsing helpers turn raw labels, hierarchy words or categories and
 * position masks into the tiers, ranks and sectors these rules read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrainingAssistant
{
    internal static class MentoringRules
    {
        /// <summary>
        /// One scored criterion. Value is on the 20 scale, and -1 means unknown so that comparisons
        /// skip it. Weight multiplies the value in Balance and Strength. Only Transfers traits
        /// count as something a mentor passes on. Blocks traits stop a mentor who is behind, and
        /// Exact drops the tolerance to zero for them.
        /// </summary>
        private readonly record struct Trait(
            string Key,
            int Value,
            int Weight,
            bool Transfers,
            bool Exact = false,
            bool Blocks = false);

        //  how many points one side may be behind on a trait before it counts
        public const int Tolerance = 1;

        public const int MenteeTolerance = 1;

        //  the determination a mentor needs when only an unknown label can be read
        private const int StrongFrom = 15;

        //  label tiers on the 20 scale
        private const int NeutralLabel = 10;
        /// <summary>
        /// Besides scoring a Good label, this is also the minimum a mentor trait needs to be listed
        /// by Strengths.
        /// </summary>
        private const int GoodLabel = 15;
        /// <summary>
        /// Also the top of the scale, used to invert Controversy in Traits.
        /// </summary>
        private const int ExcellentLabel = 20;

        //  thresholds on the balance between a mentor and a mentee
        private const int SlightUpTo = 12;
        private const int MediumUpTo = 30;

        private static readonly string[] NegativeLabels =
        {
            "lowdetermination", "unambitious", "spineless", "slack", "temperamental", "volatile",
            "mercenary", "easilydiscouraged", "casual", "disloyal", "unsporting"
        };

        private static readonly string[] ExcellentLabels =
        {
            "modelcitizen", "perfectionist", "resolute", "ironwilled", "modelprofessional"
        };

        private static readonly string[] GoodLabels =
        {
            "professional", "driven", "determined", "ambitious", "spirited", "unflappable"
        };

        private static readonly string[] NeutralLabels = { "fairly", "balanced", "lighthearted", "jovial" };

        public static MentoringResult Suggest(IReadOnlyList<MentoringCandidate> everyone, MentoringOptions options = null)
        {
            options ??= new MentoringOptions();

            //  sub-20 players only take part when asked for
            var pool = everyone.Where(c => !c.Youth || options.IncludeSub20).ToList();

            //  With too little data, fall back to the label and determination. Otherwise a player that could
            //  not be read is counted as a leftover.
            bool fallback = pool.Count(c => c.Hidden != null) * 2 < pool.Count;

            // With fallback off, only players with hidden data go on. The list called mentors
            // holds every player still in play, mentees included, and both roles are drawn from it
            // below.
            List<MentoringLeftover> leftovers = new();
            List<MentoringCandidate> mentors = new();

            foreach (MentoringCandidate candidate in pool)
            {
                // Example for the fallback test: 10 players with 4 read gives 8 < 10, so everyone
                // is judged by label. With 5 read, 10 < 10 is false and the five unread players
                // are dropped here. An empty pool is never in fallback.
                if (!fallback && candidate.Hidden == null)
                    leftovers.Add(new MentoringLeftover(candidate, "MentorLeftNoData"));
                else
                    mentors.Add(candidate);
            }

            //  craft first, then hierarchy and age
            var orderedMentors = mentors
                .Where(c => IsMentor(c, options, fallback))
                .OrderByDescending(c => Strength(c, fallback))
                .ThenByDescending(c => c.Hierarchy)
                .ThenByDescending(c => c.Age)
                .ThenBy(c => c.Person)
                .ToList();

            // Person ids already placed in a group, so nobody is reused. Mentor age (at least
            // MentorMinAge) and mentee age (below it) never overlap, so a player is only ever
            // tried in one role.
            HashSet<long> used = new();
            var groups = new List<MentoringGroup>();

            //  First at the base age limit, then, if it is higher, at the limit that applies while mentors are left.
            foreach (int limit in new[] { options.MenteeMaxAge, Math.Max(options.MenteeMaxAge, options.MenteeMaxAgeIfMentorsLeft) }.Distinct())
            {
                // The used filter runs lazily, so mentors placed in the first pass are skipped in
                // the second. Mentors who failed to fill a group at the base limit get another try
                // at the older limit.
                foreach (MentoringCandidate mentor in orderedMentors.Where(m => !used.Contains(m.Person)))
                {
                    // Reaching MaxGroups ends this pass, and the second pass stops at once for the
                    // same reason.
                    if (groups.Count >= options.MaxGroups) break;

                    List<MentoringCandidate> picked = new();

                    //  The highest potential first, then the youngest, players of the mentor's own sector first;
                    //  no mentee joins where an influential member would hold another back.
                    foreach (MentoringCandidate mentee in mentors.Where(c =>
                                 c.Age <= limit
                                 && c.Age < options.MentorMinAge
                                 && !used.Contains(c.Person)
                                 && c.Person != mentor.Person
                                 && Fits(mentor, c, fallback))
                             .OrderByDescending(c => c.Potential)
                             .ThenBy(c => c.Age)
                             .ThenBy(c => c.Sector == mentor.Sector ? 0 : 1)
                             .ThenBy(c => c.Person))
                    {
                        // Picked players are compared pairwise. A newcomer is skipped if either
                        // side has a nonzero hierarchy (unknown -1 included) and is behind the
                        // other on a blocking trait. A suggested group therefore passes the pull
                        // check that Review runs.
                        if (picked.Any(p =>
                                (Influential(p) && Worse(p, mentee, fallback))
                                || (Influential(mentee) && Worse(mentee, p, fallback))))
                            continue;

                        picked.Add(mentee);

                        // Stops once the mentor plus mentees make GroupSize.
                        if (picked.Count == options.GroupSize - 1) break;
                    }

                    // A mentor who cannot fill a whole group is not marked used and claims nobody,
                    // so those mentees stay free for later mentors.
                    if (picked.Count < options.GroupSize - 1) continue;

                    used.Add(mentor.Person);

                    foreach (MentoringCandidate m in picked)
                        used.Add(m.Person);

                    // The fifth argument flags the group when any member's hierarchy is unknown
                    // (-1). Losses are listed per mentee in picked order.
                    groups.Add(new MentoringGroup(mentor,
                        picked,
                        Strengths(mentor, picked, fallback),
                        fallback,
                        mentor.Hierarchy < 0 || picked.Any(c => c.Hierarchy < 0),
                        picked.Select(m => Losses(mentor, m, fallback)).ToList()));
                }
            }

            // Leftover reasons use the widest mentee age limit and whether any eligible mentor
            // stayed unplaced.
            bool mentorsLeft = orderedMentors.Any(m => !used.Contains(m.Person));
            int oldestMentee = Math.Max(options.MenteeMaxAge, options.MenteeMaxAgeIfMentorsLeft);

            foreach (MentoringCandidate candidate in mentors.Where(c => !used.Contains(c.Person)))
            {
                // fitsSomeone asks whether this player, taken as a mentor, fits any player of
                // mentee age, placed or not. This separates having no fit at all from every
                // fitting mentee being taken.
                leftovers.Add(new MentoringLeftover(candidate,
                    LeftoverReason(candidate, options, oldestMentee, mentorsLeft,
                        mentors.Any(m => m.Age <= oldestMentee && m.Age < options.MentorMinAge
                                         && m.Person != candidate.Person
                                         && Fits(candidate, m, fallback)))));
            }

            // Leftovers are sorted by Person id, so the order is the same whichever path added
            // them.
            return new MentoringResult(groups, leftovers.OrderBy(l => l.Player.Person).ToList(), fallback);
        }

        //  Why a candidate ended up without a group
        private static string LeftoverReason(MentoringCandidate c, MentoringOptions options, int oldestMentee, bool mentorsLeft, bool fitsSomeone)
        {
            // These checks run in order for non-youth players of mentor age. A hierarchy of 0 gets
            // its own reason because Fits then needs a mentee whose hierarchy is unknown.
            if (!c.Youth && c.Age >= options.MentorMinAge)
            {
                if (c.Tier == LabelTier.Negative) return "MentorLeftNegativeLabel";
                if (c.Hierarchy == 0) return "MentorLeftHierarchy";
                if (!fitsSomeone) return "MentorLeftNoFit";

                return "MentorLeftTaken";
            }

            // Younger players within the age limit were either short of a mentor or fitted none.
            // Anyone else is over the mentee limit yet under mentor age, or is a sub-20 player of
            // mentor age.
            if (c.Age <= oldestMentee)
                return !mentorsLeft ? "MentorLeftNoMentorLeft" : "MentorLeftNoFit";

            return "MentorLeftAge";
        }

        /// <summary>
        /// In fallback, a player with an unknown label tier still mentors when determination is at
        /// least StrongFrom. Outside fallback, the label only rules out negative tiers.
        /// </summary>
        private static bool IsMentor(MentoringCandidate c, MentoringOptions options, bool fallback)
            => !c.Youth && c.Age >= options.MentorMinAge
               && c.Tier != LabelTier.Negative
               && (!fallback || c.Tier != LabelTier.Unknown || c.Determination >= StrongFrom);

        //  The mentor outranks the mentee where both ranks are known, is not behind on a blocking trait and passes something on
        private static bool Fits(MentoringCandidate mentor, MentoringCandidate mentee, bool fallback)
        {
            // Rank -1 means unknown. Only when both ranks are known must the mentor rank strictly
            // higher, so 2 over 1 passes but 1 over 1 fails.
            if (mentor.Hierarchy >= 0 && mentee.Hierarchy >= 0 && mentor.Hierarchy <= mentee.Hierarchy) return false;
            return !Worse(mentor, mentee, fallback) && Balance(mentor, mentee, fallback) > 0;
        }

        /// <summary>
        /// Any nonzero rank counts, so an unknown rank (-1) is treated as influential.
        /// </summary>
        private static bool Influential(MentoringCandidate c) => c.Hierarchy != 0;

        //  Net gain of the mentee, in points on the 20 scale, weighted by what each trait is worth.
        private static int Balance(MentoringCandidate mentor, MentoringCandidate mentee, bool fallback)
        {
            // Index i is the same trait in both arrays when fallback is set or both players have
            // hidden data, since Traits then builds one layout for both.
            var own = Traits(mentor, fallback);
            var other = Traits(mentee, fallback);

            int gain = 0;

            for (int i = 0; i < own.Length; i++)
            {
                if (!own[i].Transfers || own[i].Value < 0 || other[i].Value < 0) continue;

                // Example in fallback: a Good label (15) against a Neutral one (10) adds 3 × 5 =
                // 15, and determination 14 against 12 adds 2 × 2 = 4, for 19. A trait where the
                // mentee is ahead subtracts, so one gap can offset another.
                gain += own[i].Weight * (own[i].Value - other[i].Value);
            }

            return gain;
        }

        // anything the mentee has that this mentor doesn't (beyond rounding), on the 20 scale
        private static IReadOnlyList<string> Losses(MentoringCandidate mentor, MentoringCandidate mentee, bool fallback)
            => Differences(mentor, mentee, fallback, -1);

        //  What the mentor passes on
        public static IReadOnlyList<string> Gains(MentoringCandidate mentor, MentoringCandidate mentee, bool fallback)
            => Differences(mentor, mentee, fallback, +1);

        /// <summary>
        /// sign picks the direction: +1 lists traits where the mentor leads by more than Tolerance,
        /// and -1 those where the mentee does. With Tolerance 1, a gap of 2 counts and a gap of 1
        /// does not. Non-transferring and unknown traits are skipped.
        /// </summary>
        private static IReadOnlyList<string> Differences(MentoringCandidate mentor, MentoringCandidate mentee, bool fallback, int sign)
        {
            var own = Traits(mentor, fallback);
            var other = Traits(mentee, fallback);

            return Enumerable.Range(0, own.Length)
                .Where(i => own[i].Transfers && own[i].Value >= 0 && other[i].Value >= 0
                            && sign * (own[i].Value - other[i].Value) > Tolerance)
                .Select(i => own[i].Key)
                .ToList();
        }

        public static MentoringEffect EffectOf(MentoringCandidate mentor, MentoringCandidate mentee, bool fallback)
        {
            int balance = Balance(mentor, mentee, fallback);

            // Example: the balance of 19 above is over SlightUpTo (12) but within MediumUpTo (30),
            // so the effect is Medium.
            return balance <= 0 ? MentoringEffect.None
                : balance <= SlightUpTo ? MentoringEffect.Slight
                : balance <= MediumUpTo ? MentoringEffect.Medium
                : MentoringEffect.Significant;
        }

        //  The criteria a player leads, alone or shared, among the players fit to be mentors
        public static IReadOnlyList<string> BestOf(MentoringCandidate player, IReadOnlyList<MentoringCandidate> everyone, bool fallback, MentoringOptions options = null)
        {
            options ??= new MentoringOptions();

            // Repeats IsMentor's age, sub-20 and negative-label checks without its fallback
            // determination rule. Outside fallback it also requires hidden data.
            var group = everyone
                .Where(c => !c.Youth && c.Age >= options.MentorMinAge
                            && c.Tier != LabelTier.Negative
                            && (fallback || c.Hidden != null))
                .ToList();

            // A player outside that group leads nothing.
            if (group.All(c => c.Person != player.Person)) return Array.Empty<string>();

            var strengths = new List<string>();
            var ties = new List<string>();

            int strength = Strength(player, fallback);
            var rest = group.Where(c => c.Person != player.Person).ToList();

            // Leading means no rival is higher. Being strictly above all rivals counts as a
            // strength, and equalling the best counts as a tie. With no rivals both tests hold, so
            // everything becomes a strength.
            if (rest.All(c => Strength(c, fallback) <= strength))
                (rest.All(c => Strength(c, fallback) < strength) ? strengths : ties).Add("Overall");

            var own = Traits(player, fallback);
            var others = rest.Select(c => Traits(c, fallback)).ToList();

            for (int i = 0; i < own.Length; i++)
            {
                if (!own[i].Transfers || own[i].Value < 0) continue;

                // A rival's unknown value (-1) is never above a known one, so it never stops a
                // lead.
                if (others.All(t => t[i].Value <= own[i].Value))
                    (others.All(t => t[i].Value < own[i].Value) ? strengths : ties).Add(own[i].Key);
            }

            // Sole leads come before shared ones.
            return strengths.Concat(ties).ToList();
        }

        //  the blocking criteria on which the target is ahead of the source by more than the tolerance
        public static IReadOnlyList<string> Blocked(MentoringCandidate source, MentoringCandidate target, bool fallback, int tolerance = Tolerance)
        {
            var own = Traits(source, fallback);
            var other = Traits(target, fallback);

            // Example: the target's determination of 14 against the source's 12 gives 2 > 1 and
            // blocks, while 13 does not. On the exact Label trait, a Good target (15) over a
            // Neutral source (10) blocks by any margin.
            return Enumerable.Range(0, own.Length)
                .Where(i => own[i].Blocks && own[i].Value >= 0 && other[i].Value >= 0
                            && other[i].Value - own[i].Value > (own[i].Exact ? 0 : tolerance))
                .Select(i => own[i].Key)
                .ToList();
        }

        /// <summary>
        /// True when the target is ahead of the source on any blocking trait beyond the tolerance.
        /// </summary>
        private static bool Worse(MentoringCandidate source, MentoringCandidate target, bool fallback, int tolerance = Tolerance)
            => Blocked(source, target, fallback, tolerance).Count > 0;

        /// <summary>
        /// Sums every trait, transferring or not, with unknowns counted as 0. For example, in
        /// fallback a Good label and determination 16 give 3 × 15 + 2 × 16 = 77.
        /// </summary>
        private static int Strength(MentoringCandidate c, bool fallback)
            => Traits(c, fallback).Sum(t => Math.Max(t.Value, 0) * t.Weight);

        private static Trait[] Traits(MentoringCandidate c, bool fallback)
        {
            // Determination of 0 or below is treated as unknown.
            int determination = c.Determination > 0 ? c.Determination : -1;

            // A player without hidden data always gets this short layout, even outside fallback.
            if (fallback || c.Hidden == null)
            {
                //  Without the hidden attributes only the label and determination are known; on the label
                //  a mentor may not be behind at all.
                return new[]
                {
                    new Trait("Label", LabelValue(c.Tier), 3, true, Exact: true, Blocks: true),
                    new Trait("Determination", determination, 2, true, Blocks: true)
                };
            }

            HiddenPersonality h = c.Hidden;

            // Every index-wise comparison assumes this exact sequence of traits. For example,
            // Controversy 4 becomes 20 - 4 = 16 below.
            return new[]
            {
                new Trait("Professionalism", h.Professionalism, 3, true, Blocks: true),
                new Trait("Ambition", h.Ambition, 2, true),
                new Trait("Determination", determination, 2, true, Blocks: true),
                new Trait("Sportsmanship", h.Sportsmanship, 2, true),
                new Trait("Pressure", h.Pressure, 2, true),
                new Trait("Temperament", h.Temperament, 2, true),

                //  controversy counts against a player, so it is inverted
                new Trait("Controversy", ExcellentLabel - h.Controversy, 2, true),

                //  loyalty and adaptability describe a player, not a standard to learn
                new Trait("Loyalty", h.Loyalty, 1, false),
                new Trait("Adaptability", h.Adaptability, 1, false),
            };
        }

        /// <summary>
        /// Unknown tiers map to -1 so comparisons skip the label. Negative maps to 0 and still
        /// counts.
        /// </summary>
        private static int LabelValue(LabelTier tier) => tier switch
        {
            LabelTier.Excellent => ExcellentLabel,
            LabelTier.Good => GoodLabel,
            LabelTier.Neutral => NeutralLabel,
            LabelTier.Negative => 0,
            _ => -1
        };

        //  Reviews an existing group: picks its mentor and checks whether any member holds another back
        public static MentoringReview Review(IReadOnlyList<MentoringCandidate> members)
        {
            // Fewer than two members give no review (null).
            if (members.Count < 2) return null;

            // One member without hidden data moves the whole group to label and determination,
            // which keeps the trait arrays aligned.
            bool fallback = members.Any(c => c.Hidden == null);

            // The highest hierarchy leads, with unknown (-1) ranking lowest. Strength and then
            // Person id break ties.
            MentoringCandidate mentor = members.OrderByDescending(c => c.Hierarchy)
                .ThenByDescending(c => Strength(c, fallback))
                .ThenBy(c => c.Person)
                .First();

            List<MentoringCandidate> mentees = members.Where(c => c != mentor).ToList();

            // A pull is an influential mentee who is behind another mentee on a blocking trait.
            // Each ordered pair is checked, so both directions can appear.
            List<MentoringPull> pulls = mentees
                .SelectMany(to => mentees.Where(from => from != to
                        && Influential(from) && Worse(from, to, fallback))
                    .Select(from => new MentoringPull(from, to, Blocked(from, to, fallback))))
                .ToList();

            // Pulled takes precedence over Flat, and Flat over Above. A mentee with a balance of
            // zero or less makes the group Flat.
            MentoringVerdict verdict = pulls.Count > 0 || mentees.Any(m => Worse(mentor, m, fallback))
                ? MentoringVerdict.Pulled
                : mentees.Any(m => Balance(mentor, m, fallback) <= 0)
                    ? MentoringVerdict.Flat
                    : MentoringVerdict.Above;

            return new MentoringReview(
                new MentoringGroup(mentor,
                    mentees,
                    Strengths(mentor, mentees, fallback),
                    fallback,
                    members.Any(c => c.Hierarchy < 0),
                    mentees.Select(m => Losses(mentor, m, fallback)).ToList()),
                verdict,
                pulls);
        }

        //  strong traits of the mentor that at least one of the mentees is below on
        private static IReadOnlyList<string> Strengths(MentoringCandidate mentor, IReadOnlyList<MentoringCandidate> mentees, bool fallback)
        {
            var own = Traits(mentor, fallback);
            var others = mentees.Select(m => Traits(m, fallback)).ToList();

            var strengths = new List<string>();

            for (int i = 0; i < own.Length; i++)
            {
                // Only transferring traits of at least GoodLabel (15) count. For example, a Good
                // label qualifies in fallback and a Neutral one does not.
                if (!own[i].Transfers || own[i].Value < GoodLabel) continue;

                // One mentee with a known, lower value is enough. Keys get a prefix to form
                // message names.
                if (others.Any(t => t[i].Value >= 0 && own[i].Value > t[i].Value))
                    strengths.Add("MentorStrength" + own[i].Key);
            }

            // Never returns an empty list.
            if (strengths.Count == 0)
                strengths.Add("MentorReasonSteady");

            return strengths;
        }

        #region Parsing

        //  The sector of the pitch a position mask belongs to
        public static MentoringSector SectorOf(long positionMask)
        {
            // The place from TacticSketch.PlaceOf is sorted into sectors by fixed upper bounds.
            // Zero, negative or anything above 65536 gives Unknown.
            long place = TacticSketch.PlaceOf(positionMask);

            if (place <= 0) return MentoringSector.Unknown;
            if (place == 1L) return MentoringSector.Goalkeeper;
            if (place <= 64L) return MentoringSector.Defender;
            if (place <= 8192L) return MentoringSector.Midfielder;
            if (place <= 65536L) return MentoringSector.Attacker;

            return MentoringSector.Unknown;
        }

        public static LabelTier TierOf(string label)
        {
            // Keeps only lowercase letters, so "Fairly Professional" becomes "fairlyprofessional".
            // Matching below is by substring.
            string text = new string((label ?? "").ToLowerInvariant().Where(char.IsLetter).ToArray());

            bool Has(string[] words) => words.Any(text.Contains);

            //  "Fairly professional" and "fairly ambitious" are neutral, not good
            if (text.Length == 0) return LabelTier.Unknown;
            // Order matters here. Negative words go first because "unambitious" contains
            // "ambitious", and excellent comes before good because "modelprofessional" contains
            // "professional".
            if (Has(NegativeLabels)) return LabelTier.Negative;
            if (text.Contains("fairly")) return LabelTier.Neutral;
            if (Has(ExcellentLabels)) return LabelTier.Excellent;
            if (Has(GoodLabels)) return LabelTier.Good;
            if (Has(NeutralLabels)) return LabelTier.Neutral;

            return LabelTier.Unknown;
        }

        /// <summary>
        /// Example: 8000 is at least 7500 but below 9000, giving 2. Any negative category is
        /// unknown (-1).
        /// </summary>
        public static int HierarchyOfCategory(long category) => category switch
        {
            >= 9000L => 3,
            >= 7500L => 2,
            >= 6000L => 1,
            >= 0L => 0,
            _ => -1
        };

        /// <summary>
        /// Spaces and punctuation are dropped first, so "Team Leader" matches "teamleader". Any
        /// other word is unknown (-1).
        /// </summary>
        public static int HierarchyOf(string word) => new string((word ?? "").ToLowerInvariant().Where(char.IsLetter).ToArray()) switch
        {
            "teamleader" => 3,
            "highlyinfluential" => 2,
            "influential" => 1,
            "other" or "others" => 0,
            _ => -1
        };
        #endregion
    }
}
