/*
 * Builds the tactic panel of the training card as one UI Toolkit element tree from a TacticFacts
 * and a TeamFacts, sized to the width the caller passes. Build stacks the pieces top to bottom:
 * title, an optional change notice, crest and names, slot pills, the pitch, instruction tags, the
 * overall effectiveness row and the four bars. Pitch draws the formation with absolutely placed
 * boxes given in TacticSketch's design units and multiplied by one scale factor, and it takes the
 * line positions, label keys and player spots from TacticSketch. The club count changes only
 * spacing, pitch size, and whether the bars come as a list from Pillar or as a grid from
 * PillarGrid.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Bindable;

namespace TrainingAssistant;

// The training card opens with the team's tactic: its name, its slots, the formation drawn on a
// pitch with the two lines the instructions set, the instructions themselves, and how well the
// tactic is taken in. The width is handed in rather than fixed here.
internal static class TacticCard
{
    // How much narrower the formation pitch is drawn when four teams share the panel.
    const float NarrowerWithFourTeams = 0.82f;

    // teamsInClub is how many club blocks the panel carries. With more than one, the bars are
    // laid out as a grid rather than a column down.
    public static VisualElement Build(TacticFacts tactic, TeamFacts team, long clubId, bool changed,
                                      float width, int teamsInClub = 1)
    {
        // Every layout choice below that depends on the team count reads this flag, except the
        // pitch scaling, which checks for three and four teams separately.
        bool severalTeams = teamsInClub > 1;

        VisualElement box = Ui.PanelBox();
        box.style.width = width;
        box.Add(Ui.PanelTitle(Texts.Of("MainTactic")));

        // With no tactic the card keeps its title and a failure line and stops, so nothing below
        // has to check the tactic for null.
        if (tactic == null)
        {
            box.Add(Ui.Paragraph(Texts.Of("ReadFailed"), 13, Ui.Dim));
            return box;
        }

        // The change notice is added before the name row, so it sits directly under the title.
        if (changed)
        {
            VisualElement note = Ui.Row();
            note.style.alignItems = Align.FlexStart;
            Ui.Pad(note, 7, 9, 7, 9);
            note.style.marginBottom = 8;
            note.style.backgroundColor =
                Ui.Hex("#3a1f1d");
            Ui.Border(note, Ui.Hex("#8a3a36"));
            Ui.Round(note, 4);
            note.Add(Ui.Paragraph(Texts.Of("TacticChanged"), 12, Ui.Hex("#f2d8d6")));
            box.Add(note);
        }

        VisualElement head = Ui.Row();
        // A crest is drawn only for a positive club id; otherwise the names column, which grows,
        // takes the whole row.
        if (clubId > 0)
        {
            head.Add(Ui.Margin(Ui.GameImage($"club_{clubId}", 52), 0, 12, 0, 0));
        }
        VisualElement names = Ui.Grow(Ui.Column(), 1);
        names.Add(Ui.Cut(Ui.Text(tactic.Name, 21, Ui.White, true)));
        // With no mentality the subtitle is just the team name; otherwise the localized mentality
        // text follows after a middle dot.
        names.Add(Ui.Margin(Ui.Cut(Ui.Text(
            string.IsNullOrEmpty(tactic.Mentality) ? team.Name
            : team.Name + " · " + Texts.Of("Mentality", tactic.Mentality),
            12.5f, Ui.Dim)), 3, 0, 0, 0));
        head.Add(names);
        box.Add(head);

        // Which slot the team works from, with the other slot's name beside it.
        VisualElement pillars;
        VisualElement slots = Ui.Row();
        void Slot(string name, bool on, int index)
        {
            // Every pill grows equally, so one pill spans the whole row and two pills share it in
            // halves; only the second pill gets a left gap.
            VisualElement pill = Ui.Grow(Ui.Row(null, 24), 1);
            pill.style.justifyContent = Justify.Center;
            if (index > 0)
            {
                pill.style.marginLeft = 4;
            }
            pill.style.backgroundColor = on ? Ui.OptionOn : Ui.OptionBack;
            Ui.Border(pill, on ? Ui.White : Ui.OptionLine);
            Ui.Round(pill, 3);
            pill.Add(Ui.Cut(Ui.Text(name, 11.5f, on ? Ui.White : Ui.Dim)));
            slots.Add(pill);
        }

        // One bar: its name, a note on whether training raises it, a gauge and the value.
        void Pillar(string name, string note, bool rises, int value, int index)
        {
            VisualElement row = Ui.Row(null, 42);
            Ui.Pad(row, 0, 8, 0, 8);
            Ui.Round(row, 3);
            // Shading falls on indices 0 and 2, so the Understanding and Buy-in rows are tinted
            // and the other two are left plain, giving alternating stripes.
            if (index % 2 == 0)
            {
                row.style.backgroundColor =
                    new Color(1, 1, 1, 0.045f);
            }

            VisualElement label = Ui.Grow(Ui.Column(), 1);
            label.Add(Ui.Cut(Ui.Text(name, 13, Ui.Plain)));
            label.Add(Ui.Cut(Ui.Text(note, 10.5f, rises ? Ui.Lime : Ui.Mute)));
            row.Add(label);

            row.Add(Ui.Margin(Ui.Gauge(value), 0, 0, 0, 8));
            Label number = Ui.Semi(value.ToString(), 14, Ui.White);
            // The value column has a fixed width and right alignment, so the gauges in all four
            // rows end at the same place.
            number.style.width = 22;
            number.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(Ui.Margin(number, 0, 0, 0, 8));

            // pillars is assigned only on the single-team path, before the four calls. The grid
            // path returns first, so Pillar is never reached while pillars is unset.
            pillars.Add(row);
        }

        slots.style.marginTop = 9;
        // With several teams and a change notice shown, the slot row is still built and filled,
        // but it is not displayed.
        if (severalTeams && changed)
        {
            slots.style.display = DisplayStyle.None;
        }
        // PrimarySlot counts from zero and the pill shows it counting from one. The other slot is
        // numbered 2 when the primary is 0 and 1 otherwise, so slot 0 gives '1 · name' and '2 ·
        // other'.
        Slot($"{tactic.PrimarySlot + 1} · {tactic.Name}", true, 0);
        if (!string.IsNullOrEmpty(tactic.OtherSlotName))
        {
            Slot($"{(tactic.PrimarySlot == 0 ? 2 : 1)} · {tactic.OtherSlotName}", false, 1);
        }
        box.Add(slots);

        // Four teams put four blocks beside one another in the same narrower column: the pitch
        // is sized to that column.
        float narrower = (teamsInClub > 3 ? NarrowerWithFourTeams : 1f)
            * (teamsInClub > 2 && tactic.Instructions.Count > 3 ? 0.88f : 1f);
        // The pitch gets the box width less 26, times the factor above. For a width of 300 with
        // four teams and five instructions that is 274 × 0.82 × 0.88 ≈ 197.7; three teams with
        // four instructions give 274 × 0.88 ≈ 241.1; one or two teams keep 274.
        VisualElement pitch = Ui.Margin(Pitch(tactic, (width - 26) * narrower), 9, 0, 0, 0);
        pitch.style.alignSelf = Align.Center;
        box.Add(pitch);

        // Each instruction string is passed through Texts.Of as a key. The row wraps, so a long
        // list runs onto more lines instead of widening the card.
        if (tactic.Instructions.Count > 0)
        {
            VisualElement list = Ui.Row();
            list.style.flexWrap = Wrap.Wrap;
            list.style.marginTop = 4;
            foreach (string name in tactic.Instructions)
            {
                VisualElement tag = Ui.Row();
                Ui.Pad(tag, 2, 8, 2, 8);
                tag.style.marginTop = 4;
                tag.style.marginRight = 4;
                tag.style.backgroundColor = Ui.Hex("#3a3a3a");
                Ui.Round(tag, 3);
                tag.Add(Ui.Text(Texts.Of(name), 11.5f, Ui.Hex("#d9dbdf")));
                list.Add(tag);
            }
            box.Add(list);
        }

        VisualElement effectiveness = Ui.Row();
        // With several teams, the margin and padding around the divider shrink from 9 to 5.
        effectiveness.style.marginTop = severalTeams ? 5 : 9;
        effectiveness.style.paddingTop = severalTeams ? 5 : 9;
        effectiveness.style.borderTopWidth = 1;
        effectiveness.style.borderTopColor = Ui.Hex("#444444");
        VisualElement efficiency = Ui.Grow(Ui.Column(), 1);
        efficiency.Add(Ui.Text(Texts.Of("TacticEffectiveness"), 12.5f, Ui.Dim));
        efficiency.Add(Ui.Text(Texts.Of("Overall"), 12.5f, Ui.Dim));
        effectiveness.Add(efficiency);
        // The gauge and the large figure both show Overall; the label column grows and pushes them
        // to the right edge.
        effectiveness.Add(Ui.Gauge(tactic.Overall));
        effectiveness.Add(Ui.Margin(Ui.Text(tactic.Overall.ToString(), 30, Ui.White, true), 0, 0, 0, 10));
        box.Add(effectiveness);

        // With more than one team the bars stand in a two-by-two grid instead.
        if (severalTeams)
        {
            // The grid drops the note on whether training raises a value and gives every cell the
            // same tint.
            box.Add(PillarGrid(tactic));
            return box;
        }

        // pillars must be assigned here, before the calls below, because Pillar adds its rows to
        // it.
        pillars = Ui.Column();
        pillars.style.marginTop = 6;

        // Only Understanding is passed rises = true, so only its note uses the highlight colour.
        // The index order sets both the stacking order and the striping.
        Pillar(Texts.Of("Understanding"), Texts.Of("RisesWithTraining"), true, tactic.Understanding, 0);
        Pillar(Texts.Of("Ability"), Texts.Of("NotTraining"), false, tactic.Ability, 1);
        Pillar(Texts.Of("BuyIn"), Texts.Of("NotTraining"), false, tactic.BuyIn, 2);
        Pillar(Texts.Of("Information"), Texts.Of("NotTraining"), false, tactic.Information, 3);
        box.Add(pillars);
        return box;
    }

    /// <summary>
    /// Lays the four values out row by row in a two-by-two grid of equal-width cells, each with its
    /// name above a gauge and its value pushed to the right edge.
    /// </summary>
    static VisualElement PillarGrid(TacticFacts tactic)
    {
        VisualElement grid = Ui.Column();
        grid.style.marginTop = 3;
        var bars = new(string, int)[]
        {
            (Texts.Of("Understanding"), tactic.Understanding), (Texts.Of("Ability"), tactic.Ability),
            (Texts.Of("BuyIn"), tactic.BuyIn), (Texts.Of("Information"), tactic.Information),
        };
        for (int row = 0; row < 2; row++)
        {
            VisualElement line = Ui.Row();
            if (row > 0)
            {
                line.style.marginTop = 2;
            }
            for (int column = 0; column < 2; column++)
            {
                // Cells read the array row-major: row 0 takes Understanding and Ability, and row 1
                // takes Buy-in and Information.
                var (name, value) = bars[row * 2 + column];
                VisualElement cell = Ui.Grow(Ui.Column(), 1);
                if (column > 0)
                {
                    cell.style.marginLeft = 6;
                }
                Ui.Pad(cell, 1, 7, 1, 7);
                cell.style.backgroundColor =
                    new Color(1, 1, 1, 0.045f);
                Ui.Round(cell, 3);
                cell.Add(Ui.Cut(Ui.Text(name, 12, Ui.Plain)));
                VisualElement gaugeLine = Ui.Row();
                gaugeLine.Add(Ui.Gauge(value));
                Label number = Ui.Semi(value.ToString(), 13.5f, Ui.White);
                number.style.marginLeft = StyleKeyword.Auto;
                gaugeLine.Add(number);
                cell.Add(gaugeLine);
                line.Add(cell);
            }
            grid.Add(line);
        }
        return grid;
    }

    // The pitch, drawn in TacticSketch's design units and scaled to the given width: the outline,
    // both boxes, the centre circle and halfway line, the two dashed lines with their labels, the
    // direction of play, and a dot for every player.
    static VisualElement Pitch(TacticFacts tactic, float width)
    {
        // k converts design units to pixels. A width of 310 gives k ≈ 0.923 and a height of 138 ×
        // k ≈ 127.3, which keeps the design's proportions.
        float k = width / TacticSketch.Width;
        Color lines = Ui.Hex("#3f7a5c");
        Color grass = Ui.Hex("#1d3a2a");
        VisualElement pitch = Ui.Box(width, TacticSketch.Height * k, grass);
        Ui.Border(pitch, Ui.Hex("#2f5a44"));
        Ui.Round(pitch, 5);
        // Overflow is hidden, so dots and labels placed near the edge are clipped to the rounded
        // pitch.
        pitch.style.overflow = Overflow.Hidden;

        VisualElement Place(VisualElement element, float x, float y, float w, float h)
        {
            // Every child is absolutely positioned in design units times k, so all drawing code
            // below can use the 336 × 138 coordinates directly.
            element.style.position = Position.Absolute;
            element.style.left = x * k;
            element.style.top = y * k;
            element.style.width = w * k;
            element.style.height = h * k;
            pitch.Add(element);
            return element;
        }

        VisualElement Outline(float x, float y, float w, float h, float radius = 0)
        {
            // Outline builds an unfilled box with only a border; its radius is given in design
            // units and is scaled like everything else.
            VisualElement frame = Place(Ui.Box(null, null, null), x, y, w, h);
            Ui.Border(frame, lines);
            if (radius > 0)
            {
                Ui.Round(frame, radius * k);
            }
            return frame;
        }

        void Dashes(float x, Color color, float dash, float gap)
        {
            // Dashes run down the playing area from 6 to 132, and the last one is shortened so it
            // ends by 132. With dash 2 and gap 3 the last dash starts at 131 and is 1 long; with
            // dash 4 and gap 3 the last dash ends at 129.
            for (float y = 6; y < 132; y += dash + gap)
            {
                Place(Ui.Box(null, null, color), x, y, 1.3f, Math.Min(dash, 132 - y));
            }
        }

        // The outline spans 6 to 330 and 6 to 132. The two boxes are 42 deep at either end over 36
        // to 102, the circle's radius of 18 is half its 36 size, and the halfway line sits at 6 +
        // 324 / 2 = 168.
        Outline(6, 6, 324, 126);
        Outline(6, 36, 42, 66);
        Outline(288, 36, 42, 66);
        Outline(150, 51, 36, 36, 18);
        Place(Ui.Box(null, null, lines), 168, 6, 0.8f, 126);

        // TacticSketch gives a fixed x for codes it does not list, so both lines are always drawn,
        // even when no label is.
        float engagement = TacticSketch.LineOfEngagementX(tactic.LineOfEngagement);
        float defence = TacticSketch.DefensiveLineX(tactic.DefensiveLine);
        Color defenceColour = Ui.Hex("#9fb6a8");
        Dashes(engagement, Ui.GoldLight, 4, 3);
        Dashes(defence, defenceColour, 2, 3);

        string engagementKey = TacticSketch.LineOfEngagementKey(tactic.LineOfEngagement);
        if (engagementKey != null)
        {
            Label label = Ui.Text(Texts.Of(engagementKey), 10.5f, Ui.GoldLight);
            label.style.backgroundColor = grass;
            label.style.position = Position.Absolute;
            // Setting right to the width minus the scaled x puts the label's right edge 4 units
            // left of the engagement line, near the top. The defence label below sits 4 units
            // right of its line, near the bottom.
            label.style.right = width - (engagement - 4) * k;
            label.style.top = 8 * k;
            pitch.Add(label);
        }

        string defenceKey = TacticSketch.DefensiveLineKey(tactic.DefensiveLine);
        if (defenceKey != null)
        {
            Label label = Ui.Text(Texts.Of(defenceKey), 10.5f, defenceColour);
            label.style.backgroundColor = grass;
            label.style.position = Position.Absolute;
            label.style.left = (defence + 4) * k;
            label.style.bottom = 8 * k;
            pitch.Add(label);
        }

        // Play runs left to right: TacticSketch puts the keeper at x 20 and the attackers at 296,
        // and the arrow sits at the top right.
        Label arrow = Ui.Text("→", 14, defenceColour);
        arrow.style.position = Position.Absolute;
        arrow.style.right = 12 * k;
        arrow.style.top = 7 * k;
        pitch.Add(arrow);

        // A null position list draws no dots. Each dot is 12 units wide, centred on its spot, and
        // rounded by half its width into a circle.
        foreach (long position in tactic.Positions ?? Array.Empty<long>())
        {
            var (x, y) = TacticSketch.Spot(position);
            VisualElement dot = Ui.Box(null, null, Ui.Hex("#eef2ee"));
            Ui.Round(dot, 6 * k);
            Ui.Border(dot, new Color(0, 0, 0, 0.35f));
            Place(dot, x - 6, y - 6, 12, 12);
        }
        return pitch;
    }
}
