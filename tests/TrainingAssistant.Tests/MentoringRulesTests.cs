/*
 * Checks the mentoring rules on hand-built candidates: forming groups with a reason for each
 * player left out, the label-and-determination fallback when hidden data is short, blocking traits
 * and group reviews, the strength of a mentor's effect, and the parsing of labels, hierarchy
 * categories and position masks. Player builds every candidate as a midfielder named P plus his
 * number, with an empty team.
 */
using TrainingAssistant;

public class MentoringRulesTests
{
    /// <summary>
    /// Two hidden-personality profiles: Model sets several traits well above the all-ten Plain.
    /// </summary>
    static readonly HiddenPersonality Model = new(10, 16, 10, 15, 18, 15, 15, 5);
    static readonly HiddenPersonality Plain = new(10, 10, 10, 10, 10, 10, 10, 10);

    /// <summary>
    /// The hidden! lets a test pass null for a player whose hidden data was not read.
    /// </summary>
    static MentoringCandidate Player(long person, int age, int hierarchy, HiddenPersonality? hidden,
        LabelTier tier = LabelTier.Neutral, int determination = 10, int potential = 120, bool youth = false) =>
        new(person, "P" + person, age, youth, MentoringSector.Midfielder, "", tier, hierarchy, determination, hidden!, potential);

    [Fact]
    public void Suggest_forms_a_group_and_gives_a_reason_for_each_player_left_out()
    {
        var mentor = Player(1, 28, 2, Model, LabelTier.Excellent, 17);
        var first = Player(2, 19, 0, Plain, potential: 150);
        var second = Player(3, 20, 0, Plain, potential: 140);
        var young = Player(4, 18, 0, Plain, potential: 100);
        var negative = Player(5, 30, 3, Model, LabelTier.Negative, 17);
        var noRank = Player(6, 26, 0, Model, LabelTier.Good, 16);
        var unread = Player(7, 25, 1, null);
        var sub20 = Player(8, 17, 0, Plain, youth: true);

        // Mentor 1 takes players 2 and 3, the two with the highest potential, and player 4, at
        // potential 100, does not fit. Player 5 is left out for his negative label, 6 for
        // hierarchy 0 and 7 for having no hidden data, while the sub-20 player 8 is neither in a
        // group nor among the leftovers.
        var result = MentoringRules.Suggest([mentor, first, second, young, negative, noRank, unread, sub20]);

        Assert.False(result.Fallback);
        var group = Assert.Single(result.Groups);
        Assert.Equal(1, group.Mentor.Person);
        Assert.Equal([2L, 3L], group.Mentees.Select(m => m.Person));
        Assert.Contains("MentorStrengthProfessionalism", group.ReasonKeys);
        Assert.Equal(
            [(4L, "MentorLeftNoFit"), (5L, "MentorLeftNegativeLabel"), (6L, "MentorLeftHierarchy"), (7L, "MentorLeftNoData")],
            result.Leftovers.Select(l => (l.Player.Person, l.ReasonKey)));

        // Asked for, the sub-20 player joins the last one left as the mentor's second group.
        var withYouth = MentoringRules.Suggest([mentor, first, second, young, sub20, Player(9, 29, 2, Model, LabelTier.Good, 15)],
            new MentoringOptions { IncludeSub20 = true });
        // Player 9 adds a second mentor, so two groups form and no one is left over.
        Assert.Equal(2, withYouth.Groups.Count);
        Assert.Empty(withYouth.Leftovers);
    }

    [Fact]
    public void Without_enough_hidden_data_everyone_is_judged_by_label_and_determination()
    {
        var mentor = Player(1, 27, 2, null, LabelTier.Good, 16);
        var weakMentor = Player(2, 30, 3, null, LabelTier.Unknown, 12);
        // Three of the five have no hidden data, which sends the whole suggestion to the fallback.
        // Mentor 1, Good with determination 16, leads, and player 2, Unknown with 12, is left
        // over.
        var result = MentoringRules.Suggest([mentor, weakMentor, Player(3, 19, 0, null), Player(4, 20, 0, Plain), Player(5, 21, 0, null)]);

        Assert.True(result.Fallback);
        var group = Assert.Single(result.Groups);
        Assert.True(group.Fallback);
        Assert.Equal(1, group.Mentor.Person);
        Assert.Equal(2, group.Mentees.Count);
        Assert.Contains(result.Leftovers, l => l.Player.Person == 2);
    }

    [Fact]
    public void A_mentee_ahead_on_a_blocking_trait_blocks_the_fit_and_a_review_reads_it_as_harmful()
    {
        var mentor = Player(1, 28, 2, Plain, determination: 10);
        var ahead = Player(2, 19, 0, Model, determination: 17);
        var behind = Player(3, 19, 0, Plain, determination: 8);

        // Against Plain with determination 10, Model with 17 is ahead on these two traits, so no
        // group forms.
        Assert.Equal(["Professionalism", "Determination"], MentoringRules.Blocked(mentor, ahead, false));
        Assert.Empty(MentoringRules.Suggest([mentor, ahead, behind]).Groups);

        // With the blocking mentee the group reads as harmful, an equal mentee reads as weak, and
        // a Model mentor with 17 over a mentee behind reads as good; one player alone gives no
        // review.
        Assert.Equal(MentoringVerdict.Harmful, MentoringRules.Review([mentor, ahead, behind])!.Verdict);
        Assert.Equal(MentoringVerdict.Weak, MentoringRules.Review([mentor, Player(4, 19, 0, Plain, determination: 10)])!.Verdict);
        Assert.Equal(MentoringVerdict.Good, MentoringRules.Review([Player(5, 28, 2, Model, determination: 17), behind])!.Verdict);
        Assert.Null(MentoringRules.Review([mentor]));
    }

    [Fact]
    public void The_effect_grows_with_the_mentors_lead()
    {
        var mentee = Player(2, 19, 0, null, LabelTier.Neutral, 10);
        // Against a Neutral mentee with determination 10, a Neutral mentor needs 16 for a slight
        // effect, while a Good label at 12 already gives medium and Excellent at 16 gives
        // significant.
        Assert.Equal(MentoringEffect.None, MentoringRules.EffectOf(Player(1, 28, 2, null, LabelTier.Neutral, 10), mentee, true));
        Assert.Equal(MentoringEffect.Slight, MentoringRules.EffectOf(Player(1, 28, 2, null, LabelTier.Neutral, 16), mentee, true));
        Assert.Equal(MentoringEffect.Medium, MentoringRules.EffectOf(Player(1, 28, 2, null, LabelTier.Good, 12), mentee, true));
        Assert.Equal(MentoringEffect.Significant, MentoringRules.EffectOf(Player(1, 28, 2, null, LabelTier.Excellent, 16), mentee, true));
    }

    [Fact]
    public void Labels_hierarchy_categories_and_position_masks_parse_to_tiers_ranks_and_sectors()
    {
        // Label text maps to tiers, and an empty label maps to Unknown.
        Assert.Equal(LabelTier.Negative, MentoringRules.TierOf("Unambitious"));
        Assert.Equal(LabelTier.Neutral, MentoringRules.TierOf("Fairly Professional"));
        Assert.Equal(LabelTier.Excellent, MentoringRules.TierOf("Model Professional"));
        Assert.Equal(LabelTier.Good, MentoringRules.TierOf("Driven"));
        Assert.Equal(LabelTier.Unknown, MentoringRules.TierOf(""));
        // Category 8000 gives rank 2 and a negative category gives -1, while position mask 0 gives
        // no sector.
        Assert.Equal(2, MentoringRules.HierarchyOfCategory(8000));
        Assert.Equal(-1, MentoringRules.HierarchyOfCategory(-5));
        Assert.Equal(MentoringSector.Unknown, MentoringRules.SectorOf(0));
    }
}
