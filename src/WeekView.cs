/*
 * Builds the UI Toolkit elements that draw a club's training week and season: coloured session
 * strips, match strips and cards, a full calendar row of seven day columns, a compact week
 * preview, and a season panel with one bar per week. Every view is built from the same few pieces.
 * Strip and MatchStrip draw each slot, ColorsOf and the class helpers choose their look, and
 * CalendarRow and Preview lay out seven columns of three slots each from a days array. Dates
 * before today are dimmed by multiplying the opacity an element already has. Season returns a
 * SeasonView that keeps each week bar's selection frame and approval tick, so the caller can
 * switch them later without rebuilding the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

/// <summary>
/// The pieces the planner and the season grid both draw a week with. Reusing the game's own session classes
/// (calendar-training-gradient-*, the game-concepts icons) is what makes a session strip look like
/// the game's own.
/// </summary>
static class WeekView
{
    /// <summary>
    /// One tint marks change everywhere: the frame on a changed strip, the dot on a changed week
    /// bar, and that dot's legend swatch.
    /// </summary>
    static readonly Color ChangeColor = Ui.Hex("#e3c350");

    /// <summary>
    /// Width forced onto the element CalendarRow places to the left of the seven day columns.
    /// </summary>
    public const float LeftColumn = 172;

    /// <summary>A strip's height at or below which a cell is drawn compact.</summary>
    public const float CompactStrip = 17;
    /// <summary>
    /// Height of a match card, and also the fixed strip height in Preview, so a week preview's rows
    /// line up with a card.
    /// </summary>
    public const float MatchCardHeight = 36;

    /// <summary>
    /// Dimming for days already past. Strips multiply it with their own opacity instead of
    /// replacing it.
    /// </summary>
    const float PastOpacity = 0.45f;

    // Colours per session group - every session in SessionCatalog belongs to one.
    static readonly Dictionary<SessionGroup, (string Light, string Dark, string Border)> Colors = new()
    {
        [SessionGroup.Tactical] = ("#188b78", "#163c28", "#22513c"),
        [SessionGroup.Preparation] = ("#3f91fd", "#1b3a63", "#2a4a78"),
        [SessionGroup.Development] = ("#e3c350", "#4d421c", "#6a5c2a"),
        [SessionGroup.Physical] = ("#fd5353", "#531313", "#7a2626"),
        [SessionGroup.Extra] = ("#b58a6a", "#3d2f25", "#57433a"),
    };

    /// <summary>A session's gradient ends, its border and its text colour.</summary>
    public static (Color Light, Color Dark, Color Border, Color Text) ColorsOf(int id, bool onMatchDay)
    {
        // The order of checks matters. Rest on an ordinary day gets a lighter grey, while rest on
        // a match day falls through to the darker grey that travel shares.
        if (id == SessionCatalog.Rest && !onMatchDay)
        {
            return (Ui.Hex("#a6a6a6"), Ui.Hex("#474747"), Ui.Hex("#5c5c5c"), Ui.Plain);
        }

        if (id == SessionCatalog.Rest || id == SessionCatalog.Travel)
        {
            return (Ui.Hex("#5f5f5f"), Ui.Hex("#303030"), Ui.Hex("#3e3e3e"), Ui.Hex("#8f9195"));
        }

        if (id == SessionCatalog.Match)
        {
            return (Ui.White, Ui.Hex("#5e9073"), Ui.Hex("#74a287"), Ui.White);
        }

        // Every other id is coloured by its SessionCatalog group, using the hex triple in Colors,
        // with the normal text colour.
        var (light, dark, border) = Colors[SessionCatalog.Get(id).Group];
        return (Ui.Hex(light), Ui.Hex(dark), Ui.Hex(border), Ui.Plain);
    }

    /// <summary>
    /// Any week type not listed falls back to the same teal as a tactical session's light end.
    /// </summary>
    public static Color TypeColor(CalendarType type) => Ui.Hex(type switch
    {
        CalendarType.SeasonStart => "#7fa82e",
        CalendarType.PreSeason => "#7c63c7",
        CalendarType.Congestion => "#d98a12",
        CalendarType.Final => "#d3145c",
        CalendarType.SeasonEnd => "#3f7fd6",
        CalendarType.YouthDevelopment => "#b49a34",
        _ => "#188b78",
    });

    /// <summary>
    /// The text key is built from the enum name, so every CalendarType needs a matching "Type…"
    /// entry in Texts.
    /// </summary>
    public static string TypeName(CalendarType type) => Texts.Of("Type" + type);

    public static string DayMonth(DateOnly date) => Texts.Of("DayMonth", date.Day, Month(date));

    /// <summary>
    /// Covers the seven days from the given date through the sixth day after it.
    /// </summary>
    public static string WeekSpan(DateOnly week) => DayMonth(week) + " – " + DayMonth(week.AddDays(6));

    /// <summary>The short month name, capitalised and without a trailing full stop.</summary>
    public static string Month(DateOnly date)
    {
        // Upper-cases the first character and trims any trailing full stops, so a short name such
        // as "jan." becomes "Jan".
        var text = Texts.Of("MonthShort" + date.Month);
        return char.ToUpperInvariant(text[0]) + text.Substring(1).TrimEnd('.');
    }

    /// <summary>
    /// Remaps DayOfWeek so Monday is 0: Monday (1+6)%7 = 0, Sunday (0+6)%7 = 6. This matches the
    /// day order of the days arrays.
    /// </summary>
    public static string DayName(DateOnly date) => Texts.Of("Day" + ((int)date.DayOfWeek + 6) % 7);

    /// <summary>
    /// Positive values get an explicit plus sign: 3 gives "+3", 0 gives "0", and -2 keeps its own
    /// minus, giving "-2".
    /// </summary>
    public static string Signed(int value) => value > 0 ? "+" + value : value.ToString();

    // A league match, or a matchday without its fixture, is painted green; any other match a dark red.
    public static (Color Light, Color Dark, Color Line) MatchColors(MatchLabel? match) =>
        match is null || match.League ? (Ui.Hex("#5e9073"), Ui.Hex("#59846b"), Ui.Hex("#74a287")) :
        (Ui.Hex("#3c1212"), Ui.Hex("#471515"), Ui.Hex("#5a2525"));

    /// <summary>Lights a strip or hides the light, without making a second one.</summary>
    public static void Light(VisualElement strip, bool on)
    {
        // Looks up the descendant named "light" that Strip adds only when Lightable is set. On any
        // other strip the call does nothing.
        if (strip.Q("light") is { } light)
        {
            light.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    /// <summary>
    /// A scheduled match in a session slot: the club's badge, the short name, and the competition and venue
    /// on the right.
    /// </summary>
    public static VisualElement MatchStrip(MatchLabel? match, float height, float size)
    {
        // A null match uses the league colours, so a matchday slot with no fixture still looks
        // like a match.
        var (light, dark, line) = MatchColors(match);
        var strip = Ui.Row(null, height);
        strip.style.overflow = Overflow.Hidden;
        Ui.Round(strip, 4);
        strip.style.borderLeftWidth = 4;
        strip.style.borderLeftColor = Ui.White;
        strip.style.borderTopWidth = 1;
        strip.style.borderRightWidth = 1;
        strip.style.borderBottomWidth = 1;
        strip.style.borderTopColor = line;
        strip.style.borderRightColor = line;
        strip.style.borderBottomColor = line;
        Ui.Gradient(strip, light, dark, 0);
        strip.style.paddingLeft = 6;
        strip.style.paddingRight = 6;
        // The same CompactStrip threshold as CalendarRow. At or below it the badge shrinks and the
        // competition logo is left out.
        var compact = height <= CompactStrip;

        if (match is null)
        {
            // With no fixture the slot shows only the localised matchday session name.
            strip.Add(Ui.Text(Texts.Session(SessionCatalog.Match), size, Ui.White, true));
        }
        else
        {
            // The club badge is only drawn for a positive id. A strip 35 high gives a 23-pixel
            // badge; a compact strip 17 high gives a 14-pixel one.
            if (match.ClubId > 0)
            {
                strip.Add(Ui.Margin(Ui.GameImage($"club_{match.ClubId}", compact ? height - 3 : height - 12), 0, 5, 0, 0));
            }

            strip.Add(Ui.Cut(Ui.Grow(Ui.Text(match.ShortName, size, Ui.White, true))));

            var right = Ui.Row();
            right.style.marginLeft = 4;
            if (match.CompetitionId > 0 && !compact)
            {
                // The logo scales with the strip: 35 - 17 gives 18 pixels, and the preview's 36
                // gives 19.
                right.Add(Ui.Margin(Ui.GameImage($"comp_{match.CompetitionId}", height - CompactStrip), 0, 4, 0, 0));
            }

            right.Add(Ui.Semi(match.CompetitionShort, size - 1, Ui.White));

            // A faint left rule separates the venue from the competition name.
            var venue = Ui.Text(match.Venue, size - 1, Ui.White, true);
            venue.style.marginLeft = 5;
            venue.style.paddingLeft = 5;
            venue.style.borderLeftWidth = 1;
            venue.style.borderLeftColor = new Color(1, 1, 1, 0.35f);
            right.Add(venue);
            strip.Add(right);
        }

        return strip;
    }

    /// <summary>
    /// A matchday card, taller than a session: opponent, day and venue, and the competition on the right.
    /// Dimmed once the day has passed.
    /// </summary>
    public static VisualElement MatchCard(MatchLabel match, DateOnly date, DateOnly today)
    {
        // Unlike MatchStrip, this takes a non-null match, so the fixture fields are always read.
        var (light, dark, line) = MatchColors(match);
        var card = Ui.Row(null, MatchCardHeight);
        card.style.overflow = Overflow.Hidden;
        Ui.Round(card, 5);
        Ui.Border(card, line);
        card.style.borderLeftWidth = 4;
        card.style.borderLeftColor = Ui.White;
        Ui.Pad(card, 0, 10, 0, 8);
        Ui.Gradient(card, light, dark, 0);

        if (match.ClubId > 0)
        {
            card.Add(Ui.Margin(Ui.GameImage($"club_{match.ClubId}", 26), 0, 8, 0, 0));
        }

        var texts = Ui.Grow(Ui.Row());
        texts.Add(Ui.Cut(Ui.Text(match.Opponent, 14f, Ui.White, true)));

        // Uses the same Monday-first index as DayName, so the key is DayFull0 for Monday through
        // DayFull6 for Sunday.
        var day = date == today
            ? Texts.Of("Today")
            : Texts.Of($"DayFull{((int)date.DayOfWeek + 6) % 7}") + ", " + DayMonth(date);
        texts.Add(Ui.Margin(Ui.Cut(Ui.Semi(day + " · " + Texts.Of(match.Away ? "Away" : "Home"), 12f, new Color(1, 1, 1, 0.92f))), 0, 0, 0, 10));
        card.Add(texts);

        var competition = Ui.Row();
        competition.style.marginLeft = 8;
        if (match.CompetitionId > 0)
        {
            competition.Add(Ui.Margin(Ui.GameImage($"comp_{match.CompetitionId}", 18), 0, 5, 0, 0));
        }

        competition.Add(Ui.Semi(match.CompetitionShort, 12, Ui.White));
        card.Add(competition);

        // A card for today stays at full opacity; only strictly earlier dates are dimmed.
        if (date < today)
        {
            card.style.opacity = PastOpacity;
        }

        return card;
    }

    /// <summary>The game's gradient class for a session: travel and rest have their own, the rest go by group.</summary>
    static string GradientClass(int id)
    {
        // Travel and rest are checked before the catalog lookup, so their ids never reach
        // SessionCatalog.Get here.
        if (id == SessionCatalog.Travel)
        {
            return "calendar-training-gradient-travel";
        }

        if (id == SessionCatalog.Rest)
        {
            return "calendar-training-gradient-rest";
        }

        // Any group not named here, Extra included, gets the extra-curricular gradient.
        return SessionCatalog.Get(id).Group switch
        {
            SessionGroup.Tactical => "calendar-training-gradient-tactical-understanding",
            SessionGroup.Preparation => "calendar-training-gradient-match-preparation",
            SessionGroup.Development => "calendar-training-gradient-footballing-development",
            SessionGroup.Physical => "calendar-training-gradient-physical-and-recovery",
            _ => "calendar-training-gradient-extra-curricular",
        };
    }

    /// <summary>The game's icon class for a session, by its group and, for the other groups, by its name.</summary>
    public static string IconClass(int id)
    {
        if (id == SessionCatalog.Travel)
        {
            return "game-concepts-abroad-plane_small";
        }

        if (id == SessionCatalog.Rest)
        {
            return "game-concepts-training-rest_small";
        }

        // Id 200 gets its own icon before any catalog lookup.
        if (id == 200)
        {
            return "game-concepts-miscellaneous";
        }

        var name = SessionCatalog.Get(id).Name;
        // Inside the tactical group, ids up to 3 get the in-possession icon. In the preparation
        // group, ids up to 102 get in-possession, up to 105 out-of-possession, and higher ones set
        // pieces.
        return SessionCatalog.Get(id).Group switch
        {
            SessionGroup.Tactical => id <= 3 ? "game-concepts-in-possession_small" : "game-concepts-out-of-possession_small",
            SessionGroup.Preparation => id <= 102 ? "game-concepts-in-possession_small" :
                id <= 105 ? "game-concepts-out-of-possession_small" : "game-concepts-training-set-pieces_small",
            SessionGroup.Physical => "game-concepts-training-physical_small",
            // The other groups mix attacking, defensive and set piece drills; the icons follow the name.
            _ when name.StartsWith("Attacking", StringComparison.Ordinal) => "game-concepts-training-attacking_small",
            _ when name.StartsWith("Defending", StringComparison.Ordinal) || name.StartsWith("Defensive", StringComparison.Ordinal) => "game-concepts-training-defending_small",
            _ when name.StartsWith("Set Pieces", StringComparison.Ordinal) => "game-concepts-training-set-pieces_small",
            _ => "game-concepts-training-general_small",
        };
    }

    /// <summary>
    /// One horizontal session block, as the plan screen shows it: the game's own gradient, its own icon and
    /// its own name for the session.
    /// </summary>
    public static VisualElement Strip(int id, bool onMatchDay, StripOptions options)
    {
        // The game's gradient classes give the strip its look. GradientClass picks the colour
        // class for this session.
        var gradient = Ui.Classes(new SIGradient(), new[] { "sigradient", "calendar-training-session-gradient-element", GradientClass(id) });
        gradient.style.height = options.Height;
        gradient.style.flexShrink = 0;
        // The gradient ignores pointer events. A click lands through the handlers registered
        // below.
        gradient.pickingMode = PickingMode.Ignore;
        // Travel, and rest on a match day, are drawn at 0.55 opacity. Past days multiply this
        // further through OpacityOf.
        if (id == SessionCatalog.Travel || (onMatchDay && id == SessionCatalog.Rest))
        {
            gradient.style.opacity = 0.55f;
        }

        var inner = Ui.Row();
        Ui.Classes(inner, new[] { "calendar-training-session-button-element" });
        inner.style.flexGrow = 1;
        inner.style.alignSelf = Align.Stretch;
        inner.Add(Ui.Margin(Ui.Icon(IconClass(id), options.IconSize), 0, 5, 0, 0));

        // A session being dropped is struck through and dimmed.
        var label = options.Leaving ? $"<s>{Texts.Session(id)}</s>" : Texts.Session(id);
        // The text is drawn as rich text, so the <s> tags around a leaving session render as a
        // strike-through.
        var color = options.Leaving ? Ui.Hex("#d9b9b9") : Ui.Hex("#eceef1");
        var text = Ui.Cut(Ui.Grow(Ui.Text(label, options.Size, color, false)));
        text.style.whiteSpace = options.Wrap ? WhiteSpace.Normal : WhiteSpace.NoWrap;
        inner.Add(text);

        gradient.Add(inner);

        if (options.Changed)
        {
            // A tinted frame around the whole strip says the plan changed.
            gradient.Add(Marker(Ui.Fill(Ui.Box()), ChangeColor, 1));
        }

        // Drawn in addition to any change frame, so a strip can carry both marks.
        if (options.HandEdited)
        {
            // One filled dot in a corner.
            var dot = Ui.Box(6, 6, Ui.White);
            Ui.Round(dot, 3);
            dot.style.position = Position.Absolute;
            dot.style.right = 5;
            dot.style.top = 5;
            gradient.Add(dot);
        }

        // Built hidden and switched on with Light, rather than built on demand.
        if (options.Lightable)
        {
            // Named so that Light can find it with Q later; it starts hidden.
            var light = Marker(Ui.Fill(Ui.Box()), Ui.White, 1.5f);
            light.name = "light";
            light.style.display = DisplayStyle.None;
            gradient.Add(light);
        }

        // The same action is wired to both the gradient and the inner row, so a click works
        // wherever it lands on the strip.
        if (options.Click is not null)
        {
            Ui.OnClick(gradient, options.Click);
            Ui.OnClick(inner, options.Click);
        }

        if (options.Hover is not null)
        {
            // Hover is watched on the inner row, but the callback receives the whole gradient
            // element for placing any popup.
            Ui.OnHover(inner, inside => options.Hover(gradient, inside));
        }

        return gradient;
    }

    // A rounded frame in the given colour and width.
    static VisualElement Marker(VisualElement box, Color color, float width)
    {
        Ui.Border(box, color, width);
        Ui.Round(box, 4);
        return box;
    }

    /// <summary>
    /// One week the way the plan screen lays it out: the given element down the left and the seven day
    /// columns beside it, each with its date and its three session strips. hover gets false when a strip
    /// stops being hovered.
    /// </summary>
    public static VisualElement CalendarRow(
        DateOnly week, DateOnly today, int[][] days, IReadOnlyDictionary<int, MatchLabel>? matches,
        VisualElement left, float stripHeight, Func<int, int, string?>? changeNote, Func<int, int, bool>? handEdited,
        bool highlighted, Action<int, int, VisualElement>? click, Action<VisualElement, int, bool, string?>? hover,
        List<(int Id, VisualElement Element)>? strips = null)
    {
        // Expects days to hold seven entries, Monday first, each with at least three session ids.
        // matches is keyed by day index 0–6.
        var row = Ui.Row();
        row.style.alignItems = Align.Stretch;
        // A highlighted row gets a gold border and tint, and its change notes are drawn as leaving
        // strips instead of changed ones.
        Ui.Border(row, highlighted ? Ui.GoldLine : Ui.FaintLine);
        Ui.Round(row, 6);
        row.style.overflow = Overflow.Hidden;
        if (highlighted)
        {
            row.style.backgroundColor = Ui.Faded(Ui.Gold, 0.06f);
        }

        left.style.width = LeftColumn;
        left.style.flexShrink = 0;
        Ui.Pad(left, 6, 6, 6, 6);
        left.style.backgroundColor = highlighted ? Ui.Faded(Ui.Gold, 0.09f) : Ui.PanelBack;
        row.Add(left);

        for (var d = 0; d < 7; d++)
        {
            var date = week.AddDays(d);
            var compact = stripHeight <= CompactStrip;
            var frame = compact ? 4 : 6;
            var column = Ui.Column();
            Ui.Grow(column);
            Ui.Pad(column, frame, 6, frame, 6);
            column.style.borderLeftWidth = 1;
            column.style.borderLeftColor = highlighted ? Ui.Faded(Ui.Gold, 0.13f) : Ui.FaintLine;

            // Exactly one of gone, isToday and future is true. Only future days get a click
            // handler below.
            var gone = date < today;
            var isToday = date == today;
            var future = date > today;
            if (isToday)
            {
                // Today's column is tinted and gets a gold rule over it.
                column.style.backgroundColor = Ui.Faded(Ui.Gold, 0.14f);
                column.style.borderTopWidth = 2;
                column.style.borderTopColor = Ui.GoldStart;
                // Takes 2 off the top padding to make room for the 2-pixel gold rule, so the
                // strips stay aligned with the other columns.
                column.style.paddingTop = frame - 2;
            }

            var header = Ui.Row();
            header.style.marginBottom = compact ? 2 : 5;
            header.style.marginLeft = 3;
            header.style.alignItems = Align.FlexEnd;
            // The week's first day and a month's first carry the month name as well as the number.
            header.Add(DayNumber(d == 0 || date.Day == 1 ? DayMonth(date) : date.Day.ToString(), isToday, compact ? 12 : 14));
            // Past days add the "gone" text after the day name, and today adds "Today".
            var name = isToday ? DayName(date) + " · " + Texts.Of("Today")
                : gone ? DayName(date) + " · " + Texts.Of("DayGone") : DayName(date);
            header.Add(Ui.Margin(Ui.Semi(name, 11, isToday ? Ui.GoldInk : Ui.Mute), 0, 0, 0, 5));
            if (gone)
            {
                header.style.opacity = PastOpacity;
            }

            column.Add(header);
            // Checked once per day so that every rest strip on a match day gets the match-day
            // colouring, whatever slot the match is in.
            var matchDay = days[d].Contains(SessionCatalog.Match);
            for (var s = 0; s < 3; s++)
            {
                // Copies of the loop counters. A for-loop variable is shared across iterations, so
                // the click lambda would otherwise see the final values 7 and 3.
                var day = d;
                var slot = s;
                var id = days[d][s];

                // Declared before the strip is built so the click lambda can capture it. By the
                // time a click runs, it holds the finished strip.
                VisualElement strip = null!;
                if (id == SessionCatalog.Match)
                {
                    MatchLabel? match = null;
                    // With no entry for this day, match stays null and MatchStrip draws a plain
                    // matchday strip.
                    matches?.TryGetValue(d, out match);
                    strip = MatchStrip(match, stripHeight, compact ? 11 : 12);
                }
                else
                {
                    // Travel strips get neither a click nor a hover handler.
                    var travel = id == SessionCatalog.Travel;
                    // A non-null note marks the slot as changed. The same note is handed on to the
                    // hover callback.
                    var note = changeNote?.Invoke(d, s);
                    strip = Strip(
                        id,
                        matchDay,
                        new StripOptions
                        {
                            Height = stripHeight,
                            Size = compact ? 11 : 12,
                            IconSize = compact ? 11 : 15,
                            Changed = !highlighted && note is not null,
                            Leaving = highlighted && note is not null,
                            HandEdited = handEdited?.Invoke(d, s) ?? false,
                            Lightable = id >= 0 && id <= 7,
                            // Only days still to come can be clicked, and travel never.
                            Click = click is null || travel || !future ? null : () => click(day, slot, strip),
                            Hover = hover is null || travel ? null : (element, inside) => hover(element, id, inside, note),
                        });
                }

                // Adds a gap above the second and third slots only.
                if (s > 0)
                {
                    strip.style.marginTop = compact ? 2 : 4;
                }

                if (gone)
                {
                    // A travel strip already at 0.55 ends up at 0.45 × 0.55 ≈ 0.25 on a past day,
                    // and an ordinary strip at 0.45.
                    strip.style.opacity = PastOpacity * OpacityOf(strip);
                }

                column.Add(strip);
                // Lets the caller keep every slot's id and element in day-then-slot order, seven
                // days times three slots.
                strips?.Add((id, strip));
            }

            row.Add(column);
        }

        return row;
    }

    /// <summary>
    /// An inline value set on the style leaves its keyword Undefined. Any other keyword means no
    /// opacity was set, which counts as 1.
    /// </summary>
    static float OpacityOf(VisualElement element) =>
        element.style.opacity.keyword != StyleKeyword.Undefined ? 1 : element.style.opacity.value;

    /// <summary>
    /// The day number; today's is drawn white on a rounded gold backing.
    /// </summary>
    static VisualElement DayNumber(string text, bool isToday, float size)
    {
        // Other days get plain light text; only today is wrapped in the rounded gold pill.
        if (!isToday)
        {
            return Ui.Text(text, size, Ui.Hex("#efefef"), true);
        }

        var wrapper = Ui.Row();
        Ui.Pad(wrapper, 0, 8, 0, 8);
        wrapper.style.backgroundColor = Ui.GoldStart;
        Ui.Round(wrapper, 8);
        wrapper.Add(Ui.Text(text, size - 1, Ui.White, true));
        return wrapper;
    }

    /// <summary>
    /// The gold ring and "this week" tag over the current week's bar. The weeks closest to the end get the
    /// tag from the right, so it doesn't run past the panel.
    /// </summary>
    static VisualElement ThisWeekMark(bool nearTheEnd)
    {
        // A 2-pixel gold ring covering the bar. It ignores picking so clicks still reach the bar
        // beneath.
        var root = Ui.Fill(Ui.Box(), -2);
        root.pickingMode = PickingMode.Ignore;
        Ui.Border(root, Ui.GoldStart, 2);
        Ui.Round(root, 4);

        var tag = Ui.Row(null, 15);
        tag.pickingMode = PickingMode.Ignore;
        tag.style.position = Position.Absolute;
        // The tag sits 18 pixels above the bar, in the row where month labels go. This is why
        // Season leaves out month labels over the current week and the one after it.
        tag.style.top = -18;

        if (nearTheEnd)
        {
            tag.style.right = -2;
        }
        else
        {
            tag.style.left = -2;
        }

        Ui.Pad(tag, 0, 6, 0, 6);
        tag.style.backgroundColor = Ui.GoldStart;
        Ui.Round(tag, 8);
        tag.Add(Ui.Text(Texts.Of("ThisWeekTag"), 10, Ui.White, false));
        root.Add(tag);
        return root;
    }

    /// <summary>
    /// A week as the preview: seven day columns with the day's name and its three sessions, today's column
    /// tinted and past days dimmed.
    /// </summary>
    public static VisualElement Preview(DateOnly week, DateOnly today, int[][] days, IReadOnlyDictionary<int, MatchLabel>? matches, Action<VisualElement, int, bool>? hover)
    {
        // Same day and slot layout as CalendarRow but with no left column, no clicks and no change
        // marks, and every strip at MatchCardHeight with wrapping text.
        var row = Ui.Row();
        row.style.alignItems = Align.Stretch;

        for (var d = 0; d < 7; d++)
        {
            var column = Ui.Grow(Ui.Column());
            if (d > 0)
            {
                column.style.marginLeft = 4;
            }

            var date = week.AddDays(d);
            var header = Ui.Row(null, 15);
            header.style.marginLeft = 2;
            header.style.marginBottom = 3;
            // Today's day name uses the gold pill from DayNumber at size 11; other days get plain
            // dim text.
            if (date == today)
            {
                header.Add(DayNumber(DayName(date), true, 11));
            }
            else
            {
                header.Add(Ui.Semi(DayName(date), 11, Ui.Dim));
            }

            if (date < today)
            {
                header.style.opacity = PastOpacity;
            }

            column.Add(header);
            if (date == today)
            {
                column.style.backgroundColor = Ui.Faded(Ui.Gold, 0.14f);
            }

            var matchDay = days[d].Contains(SessionCatalog.Match);
            for (var s = 0; s < 3; s++)
            {
                var id = days[d][s];
                VisualElement strip;
                if (id == SessionCatalog.Match)
                {
                    MatchLabel? match = null;
                    matches?.TryGetValue(d, out match);
                    strip = MatchStrip(match, MatchCardHeight, 11.5f);
                }
                else
                {
                    // The lambda captures id, declared inside the loop, so each strip reports its
                    // own session. Travel gets no hover.
                    strip = Strip(id, matchDay, new StripOptions { Height = MatchCardHeight, Size = 11.5f, Wrap = true, Hover = hover is null || id == SessionCatalog.Travel ? null : (element, inside) => hover(element, id, inside) });
                }

                if (s > 0)
                {
                    strip.style.marginTop = 4;
                }

                if (date < today)
                {
                    // Same multiplied dimming as in CalendarRow.
                    strip.style.opacity = PastOpacity * OpacityOf(strip);
                }

                column.Add(strip);
            }

            row.Add(column);
        }

        return row;
    }

    /// <summary>A match as a strip or card shows it.</summary>
    public record MatchLabel(
        string Opponent,
        string ShortName,
        bool Away,
        bool League,
        long ClubId,
        long CompetitionId,
        string CompetitionShort,
        string Venue);

    /// <summary>
    /// How one session strip is drawn and what it does when clicked or hovered.
    /// </summary>
    public sealed class StripOptions
    {
        public float Height = 35;
        public float Size = 12;
        public float IconSize = 15;
        public bool Wrap;
        public bool Changed;

        /// <summary>Struck through and dimmed - the session is being dropped, not swapped in.</summary>
        public bool Leaving;
        public bool HandEdited;

        /// <summary>Built with a hidden frame that Light switches on.</summary>
        public bool Lightable;
        public Action? Click;
        public Action<VisualElement, bool>? Hover;
    }

    /// <summary>
    /// Holds the parts of a built season panel that change after building. Index i of rings and
    /// marks belongs to week i, since Season adds them once per week in order.
    /// </summary>
    public sealed class SeasonView
    {
        readonly List<VisualElement> rings = new();
        readonly List<VisualElement> marks = new();

        public VisualElement Root = null!;

        /// <summary>Counts the weeks the player has approved.</summary>
        public Label Count = null!;

        public void Add(VisualElement ring, VisualElement mark)
        {
            rings.Add(ring);
            marks.Add(mark);
        }

        /// <summary>
        /// Shows the selection frame on one bar and hides it on all the others. An index outside
        /// the list hides every frame.
        /// </summary>
        public void Select(int index)
        {
            for (var i = 0; i < rings.Count; i++)
            {
                rings[i].style.display = i == index ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// Shows or hides the approval tick on one week. The index must be in range, or the list
        /// lookup throws.
        /// </summary>
        public void Mark(int index, bool on) =>
            marks[index].style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// The season panel: a title with the approved count, a legend of week types, a row of month labels and
    /// one bar per week. Picking a bar calls pick with its index.
    /// </summary>
    public static SeasonView Season(
        IReadOnlyList<DateOnly> weeks, int selected, DateOnly today, Func<DateOnly, CalendarType> typeOf, Func<DateOnly, int> matchesOf,
        Func<DateOnly, bool> approved, Func<DateOnly, bool> warned, Func<DateOnly, bool> changed, IEnumerable<CalendarType> legend, VisualElement? right, VisualElement? below, Action<int> pick)
    {
        // weeks is assumed to be in date order. The selected index, the approved count and the
        // pick callback all refer to positions in it.
        var view = new SeasonView();
        var panel = Ui.PanelBox();
        Ui.Pad(panel, 8, 12, 9, 12);

        var titleRow = Ui.Row();
        titleRow.style.marginBottom = 5;
        // The season is named after the year its July falls in.
        var start = weeks.Count > 0 ? weeks[0] : new DateOnly(2026, 1, 1);
        // A first week in July or later names the season after its own year; an earlier month uses
        // the year before. The label pairs that year with the next year's last two digits, padded
        // to two.
        var seasonYear = start.Month >= 7 ? start.Year : start.Year - 1;
        titleRow.Add(Ui.Heading(Texts.Of("Season", $"{seasonYear}/{(seasonYear + 1) % 100:00}")));
        // Until at least one week is approved, the label shows the total number of weeks instead
        // of an approved count.
        var approvedCount = weeks.Count(approved);
        view.Count = Ui.Text(approvedCount > 0
            ? Texts.Of("WeeksApproved", approvedCount, weeks.Count)
            : Texts.Of("WeeksLeft", weeks.Count), 11.5f, Ui.Dim, false);
        titleRow.Add(Ui.Margin(view.Count, 0, 0, 0, 14));

        var legendRow = Ui.Row();
        // The auto left margin pushes the legend to the right end of the title row.
        legendRow.style.marginLeft = StyleKeyword.Auto;
        foreach (var type in legend)
        {
            var swatch = Ui.Box(9, 9, TypeColor(type));
            Ui.Round(swatch, 2);
            legendRow.Add(Ui.Margin(swatch, 0, 4, 0, 11));
            legendRow.Add(Ui.Text(TypeName(type), 10.5f, Ui.Dim, false));
        }

        // The match dots the bars below show.
        legendRow.Add(Ui.Margin(Ui.Text($"● {Texts.Of("Match")}", 10.5f, Ui.Dim, false), 0, 0, 0, 11));
        // The changed swatch only appears when at least one week reports a change.
        if (weeks.Any(changed))
        {
            var swatch = Ui.Box(7, 7, ChangeColor);
            Ui.Round(swatch, 4);
            legendRow.Add(Ui.Margin(swatch, 0, 4, 0, 11));
            legendRow.Add(Ui.Text(Texts.Of("LegendChanged"), 10.5f, Ui.Dim, false));
        }

        titleRow.Add(legendRow);
        if (right is not null)
        {
            titleRow.Add(Ui.Margin(right, 0, 0, 0, 8));
        }

        panel.Add(titleRow);

        var monthRow = Ui.Row(null, 18);
        monthRow.style.alignItems = Align.FlexStart;
        var bars = Ui.Row();
        // The week start for today. Bars are compared against it, so the weeks passed in must be
        // given in the same form.
        var thisWeek = SeasonRules.MondayOf(today);
        DateOnly? previousWeek = null;

        for (var i = 0; i < weeks.Count; i++)
        {
            var date = weeks[i];
            var index = i;
            var matchCount = matchesOf(date);

            // The month label above a week's bar; it may overflow into the bars that follow.
            var monthSlot = Ui.Grow(Ui.Box(null, 18));
            monthSlot.style.overflow = Overflow.Visible;

            // A month is named over the first of its weeks, except over the current week and the one after it,
            // where the "this week" tag sits.
            if (date != thisWeek && date != thisWeek.AddDays(7) && (previousWeek is null || date.Month != previousWeek.Value.Month))
            {
                monthSlot.Add(Ui.Margin(Ui.Text(Month(date), 10, Ui.Mute, false), 0, 0, 0, 1));
            }

            // Updated even when a label was skipped. A month that begins in the current week
            // therefore gets no label at all.
            previousWeek = date;

            if (i > 0)
            {
                monthSlot.style.marginLeft = 2;
            }

            monthRow.Add(monthSlot);

            var weekBar = Ui.Grow(Ui.Column(null, 27));
            if (i > 0)
            {
                weekBar.style.marginLeft = 2;
            }

            weekBar.style.alignItems = Align.Center;
            weekBar.style.backgroundColor = TypeColor(typeOf(date));
            Ui.Round(weekBar, 3);
            // Bars sit at 0.86 opacity, and the current week at full. The hover handler returns
            // each bar to this value.
            var rest = date == thisWeek ? 1f : 0.86f;
            weekBar.style.opacity = rest;
            weekBar.style.paddingTop = 2;
            weekBar.Add(Ui.Semi(date.Day.ToString(), 10.5f, new Color(1, 1, 1, 0.88f)));

            // One dot per match, along the bottom edge.
            var dots = Ui.Row();
            dots.style.position = Position.Absolute;
            dots.style.left = dots.style.right = 0;
            dots.style.bottom = 2;
            dots.style.justifyContent = Justify.Center;
            // matchesOf gives the dot count directly. Zero or a negative number draws no dots.
            for (var m = 0; m < matchCount; m++)
            {
                var dot = Ui.Box(4, 4, new Color(1, 1, 1, 0.92f));
                Ui.Round(dot, 2);
                dots.Add(Ui.Margin(dot, 0, 0, 0, m == 0 ? 0 : 2));
            }

            weekBar.Add(dots);

            // A thin line across the top of an approved week.
            var tick = Ui.Box(null, 2, Ui.Lime);
            tick.style.position = Position.Absolute;
            tick.style.left = tick.style.right = 0;
            tick.style.top = -4;
            Ui.Round(tick, 1);
            // Built for every week, even unapproved ones, so SeasonView.Mark can switch it on
            // later.
            tick.style.display = approved(date) ? DisplayStyle.Flex : DisplayStyle.None;
            weekBar.Add(tick);

            // The white selection frame. Built on every bar and shown only on the selected one,
            // for SeasonView.Select to move.
            var selectionFrame = Ui.Fill(Ui.Box(), -3);
            Ui.Border(selectionFrame, Ui.White, 2);
            Ui.Round(selectionFrame, 5);
            selectionFrame.style.display = i == selected ? DisplayStyle.Flex : DisplayStyle.None;
            weekBar.Add(selectionFrame);

            // The warning ring and the change dot are only built when true at build time, so
            // SeasonView cannot switch them later.
            if (warned(date))
            {
                var ring = Ui.Fill(Ui.Box(), -2);
                Ui.Border(ring, Ui.Alert, 2);
                Ui.Round(ring, 4);
                weekBar.Add(ring);
            }

            if (changed(date))
            {
                var changeDot = Ui.Box(6, 6, ChangeColor);
                changeDot.pickingMode = PickingMode.Ignore;
                Ui.Round(changeDot, 3);
                changeDot.style.position = Position.Absolute;
                changeDot.style.right = 2;
                changeDot.style.top = 2;
                weekBar.Add(changeDot);
            }

            // The current week; on the last two bars the tag is anchored to the right.
            if (date == thisWeek)
            {
                // With 40 weeks, indices 38 and 39 anchor the tag to the right.
                weekBar.Add(ThisWeekMark(i >= weeks.Count - 2));
            }

            // index is a per-iteration copy, so each bar passes its own position rather than the
            // loop's final value.
            Ui.OnClick(weekBar, () => pick(index));

            // A hovered bar is shown at full opacity and lifted by a pixel.
            Ui.OnHover(weekBar, inside =>
            {
                weekBar.style.opacity = inside ? 1f : rest;
                weekBar.style.translate = new Translate(0, inside ? -1 : 0);
            });

            bars.Add(weekBar);
            // Registered in bar order, so SeasonView indices match the weeks list.
            view.Add(selectionFrame, tick);
        }

        panel.Add(monthRow);
        panel.Add(bars);
        if (below is not null)
        {
            panel.Add(below);
        }

        // The caller adds Root to its own layout. Until Season sets it, Root is null.
        view.Root = panel;
        return view;
    }
}
