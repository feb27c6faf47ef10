/*
 * Turns attribute values and labels already read from the screen into training and tactics
 * decisions. RankFocus scores each focus choice from the role's attributes. SuggestFocus then
 * keeps or replaces the current focus using that ranking. Other helpers map a recommendation id to
 * an intensity, match players to tactic places compared through TacticSketch, and read happiness
 * words and role labels. None of the methods keep state, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TrainingAssistant;

// The decisions the plugin makes, on values already read from the game.
internal readonly record struct RoleAttribute(string Name, int Value, int Category);
/// <summary>
/// Attribute names are matched exactly against RoleAttribute.Name.
/// </summary>
internal record FocusChoice(string Name, IReadOnlyList<string> Attributes);
/// <summary>
/// A zero PositionOut makes OutOfBestPosition answer false out of possession.
/// </summary>
internal record TacticPlace(long Person, long Position, string RoleIn, string RoleOut, long PositionOut = 0);

internal static class IndividualRules
{
    // Attribute categories, which also serve as weights.
    public const int KeyAttribute = 2;
    public const int PreferableAttribute = 1;

    // Attributes run from 1 to 20.
    const int BestValue = 20;

    // A current focus among the top three is left alone.
    const int KeptIfAmongFirst = 3;

    // Recommendations are ids counted from here; the first one picks the
    // second intensity on offer.
    const int FirstRecommendation = 10000;

    // Intensities offered past this index are left alone.
    const int LastWorkingIntensity = 3;

    // Shown where there is no role.
    public const string NoRole = "∅";

    // Number of happiness levels.
    public const int FaceLevels = 5;

    // The focus choices ranked by how much they lean on the role's weaker
    // attributes, weighted by category, highest first.
    public static IReadOnlyList<(FocusChoice Choice, float LeanOnOwn)> RankFocus(
        IReadOnlyList<RoleAttribute> attributes, IReadOnlyList<FocusChoice> choices)
    {
        // Of duplicate names the first entry counts.
        var known = attributes.GroupBy(a => a.Name).ToDictionary(g => g.Key, g => g.First());
        // Example: a choice with a key attribute at 12, a preferable one at 16 and a category-0
        // one at 5 scores (2·8 + 1·4 + 0·15) / 3 ≈ 6.67. Category-0 attributes add nothing but
        // still count toward the average.
        var ranked = new List<(FocusChoice Choice, float LeanOnOwn)>();
        foreach (var choice in choices)
        {
            // Names the role lacks are dropped. A name listed twice in the choice counts twice.
            var own = choice.Attributes.Where(known.ContainsKey).Select(name => known[name]).ToList();
            // A focus backed by no key or preferable attribute is left out.
            if (!own.Any(a => a.Category is KeyAttribute or PreferableAttribute)) continue;
            // Ties keep the given order.
            ranked.Add((choice, (float)own.Sum(a => a.Category * (BestValue - a.Value)) / own.Count));
        }
        return ranked.OrderByDescending(r => r.LeanOnOwn).ToList();
    }

    // The first wanted focus that is on offer, otherwise the current one.
    public static string HarvestFocus(string current, IReadOnlyList<FocusChoice> offered, IReadOnlyList<string> wanted)
    {
        // Priority follows the wanted list, not the offered list. With wanted [B, A] and both
        // offered, B is returned.
        var names = wanted.Select(name => offered.FirstOrDefault(f => f.Name == name)?.Name);
        return names.FirstOrDefault(name => name != null) ?? current;
    }

    // Whether a label shows a role: a label without one ends with the text
    // that follows ']' in the position-only template.
    public static bool HasRoleIn(string shown, string positionOnlyTemplate) =>
        !string.IsNullOrWhiteSpace(shown) && shown is var s &&
        (positionOnlyTemplate is { Length: > 0 } t && t.IndexOf(']') is var split
             ? split < 0 || !s.EndsWith(t[(split + 1)..], StringComparison.Ordinal)
             : true);

    /// <summary>
    /// Null, empty or dash-and-space-only labels count as no role.
    /// </summary>
    public static bool HasRoleOut(string shown) =>
        (shown ?? "").Trim('-', ' ').Length > 0;

    // Keep the current focus if it ranks among the first few; otherwise take
    // the best one.
    public static string SuggestFocus(
        string current, IReadOnlyList<(FocusChoice Choice, float LeanOnOwn)> ranked)
    {
        // Example: if the current focus ranks fourth, the first ranked focus replaces it. If
        // nothing is ranked, the current focus stays.
        if (ranked.Take(KeptIfAmongFirst).Any(r => r.Choice.Name == current)) return current;
        return ranked.Count > 0 ? ranked[0].Choice.Name : current;
    }

    public static TacticPlace PlaceFor(long person, long bestPosition, IReadOnlyList<TacticPlace> places)
    {
        var own = places.FirstOrDefault(p => p.Person == person);
        // If the person has no place and the best position is zero, the result is null. Otherwise
        // the place whose spot is nearest the best position's spot is taken, by squared distance,
        // which is null only when there are no places.
        if (own != default || bestPosition == 0) return own;
        var (x, y) = TacticSketch.Spot(bestPosition);
        return places.OrderBy(p =>
        {
            var (px, py) = TacticSketch.Spot(p.Position);
            return Math.Pow(px - x, 2) + Math.Pow(py - y, 2);
        }).FirstOrDefault();
    }

    // Whether the player is sent somewhere other than his best position:
    // in possession by Position, out of possession by PositionOut.
    public static bool OutOfBestPosition(
        TacticPlace place, long person, long bestPosition, bool inPossession)
    {
        // The conditional binds loosest, so each branch falls back to zero on its own when place
        // is null.
        var sentTo = inPossession ? place?.Position ?? 0 : place?.PositionOut ?? 0;
        // The answer is true only for the player's own place, and only when both positions are
        // known. Positions are compared through TacticSketch.PlaceOf, so two positions with the
        // same place do not count as a move.
        return place?.Person == person && bestPosition != 0 && sentTo != 0 &&
            TacticSketch.PlaceOf(sentTo) != TacticSketch.PlaceOf(bestPosition);
    }

    // Only a current intensity among the first few offered is changed, and
    // only to one the recommendation points at within the offered list.
    public static string RecommendedIntensity(
        string current, IReadOnlyList<string> offered, long recommendation)
    {
        // Example: with offered [a,b,c,d,e] and current c at index 2, recommendation 10000 gives b
        // and 10001 gives c. A current intensity at index 4, or a recommendation below 10000 or
        // past the end of the list, keeps the current one.
        var at = offered.ToList().IndexOf(current);
        if (at < 0 || at > LastWorkingIntensity) return current;
        var place = recommendation - FirstRecommendation + 1;
        return recommendation < FirstRecommendation || place >= offered.Count
             ? current
             : offered[(int)place];
    }

    // The key or preferable attribute of the focus that weighs most by its
    // shortfall from the best value.
    public static RoleAttribute? HeaviestAttribute(
        FocusChoice focus, IReadOnlyList<RoleAttribute> attributes) =>
        focus == null ? null : focus.Attributes
            .SelectMany(name => attributes.Where(a => a.Name == name).Take(1))
            .Where(a => a.Category is KeyAttribute or PreferableAttribute)
            .OrderByDescending(a => a.Category * (BestValue - a.Value))
            .Select(a => (RoleAttribute?)a).FirstOrDefault();

    /// <summary>
    /// Each entry holds alternative words separated by '|', and the level is the entry's index plus
    /// one. For example, ["Upset|Unhappy", "Content"] with "content " gives 2, because case is
    /// ignored and the happiness text is trimmed. The result is 0 when nothing matches.
    /// </summary>
    public static int FaceLevel(string happiness, IReadOnlyList<string> wordsByLevel)
    {
        for (int i = 0; i < wordsByLevel.Count; i++)
            if (wordsByLevel[i].Split('|').Any(word =>
                    string.Equals(word, happiness?.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                return i + 1;
        return 0;
    }

    // A reason made only of dashes and spaces counts as none.
    public static string ReasonOrNothing(string reason) =>
        string.IsNullOrWhiteSpace((reason ?? "").Trim('-', ' ')) ? "" : reason;
}
