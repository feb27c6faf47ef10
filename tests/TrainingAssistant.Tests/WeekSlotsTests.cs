/*
 * WeekSlots compares and lists a week's slots for a week given by its Monday, counting only the
 * days after today and leaving match days out.
 */
using TrainingAssistant;

public class WeekSlotsTests
{
    static readonly DateOnly Monday = new(2026, 10, 5);
    static readonly DateOnly Wednesday = new(2026, 10, 7);

    static int[][] Week(int fill) => Enumerable.Range(0, 7).Select(_ => new[] { fill, fill, fill }).ToArray();

    [Fact]
    public void Changes_lists_only_the_differing_slots_of_days_after_today_without_a_match()
    {
        var game = Week(300);
        var plan = Week(300);
        plan[1][0] = 0;            // Tuesday: already past
        plan[2][1] = 1;            // today: already under way
        plan[3][2] = 2;            // Thursday: counts
        plan[5] = [0, 500, 300];   // a match day in the plan
        game[6] = [300, 500, 300]; // a match day in the game
        plan[6][0] = 4;

        // Tuesday is past, Wednesday is today, and days 5 and 6 are match days in one plan or the
        // other, so only Thursday's third slot remains, 300 in the game against 2 in the plan.
        Assert.Equal([new SessionChange(3, 2, 300, 2)], WeekSlots.Changes(Monday, game, plan, Wednesday));
    }

    [Fact]
    public void ToWrite_gives_every_slot_of_the_days_after_today_dated_and_skips_match_days()
    {
        var days = Week(300);
        days[4] = [0, 1, 2];
        days[5] = [300, 500, 300];

        var slots = WeekSlots.ToWrite(Monday, days, Wednesday);

        // Thursday to Sunday is four days; with day 5 a match day, three days of three slots give
        // 9.
        Assert.Equal(9, slots.Count);
        Assert.Equal((new DateOnly(2026, 10, 8), 0, 300), slots[0]);
        Assert.Equal([0, 1, 2], slots.Where(s => s.Date == new DateOnly(2026, 10, 9)).Select(s => s.Session));
        Assert.DoesNotContain(slots, s => s.Date == new DateOnly(2026, 10, 10));
        Assert.Equal(new DateOnly(2026, 10, 11), slots[^1].Date);
    }

    [Fact]
    public void The_remaining_days_decide_whether_two_plans_are_the_same_and_the_message_is_behind()
    {
        var a = Week(300);
        var b = Week(300);
        b[0][0] = 0;
        // Only the past Monday differs, so the days to come match.
        Assert.True(WeekSlots.SameToCome(Monday, a, b, Wednesday));
        Assert.True(WeekSlots.MessageBehind(Monday, a, b, Wednesday));
        Assert.False(WeekSlots.MessageBehind(Monday, a, null!, Wednesday));
        b[6][2] = 0;
        // A change on Sunday, still to come, makes them differ.
        Assert.False(WeekSlots.SameToCome(Monday, a, b, Wednesday));
        Assert.False(WeekSlots.TakesSchedule(Monday, Monday));
    }
}
