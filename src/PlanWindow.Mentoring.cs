/*
 * Builds the mentoring page as a picture of the squad's mentoring groups. While squad data is
 * missing, it shows a waiting message and starts a single asynchronous read, whose callback stores
 * the input and repaints. Once data exists, it turns the first team's groups and the candidate
 * pool into a scene, showing either the current arrangement or a suggested one. BuildStage makes a
 * clipped root over a fixed-size world layer, and Place lays tutors, mentees and unassigned
 * players into evenly spaced slots there, all starting fully transparent. Place must set
 * captionWidth before any Caption call, because Caption reads that shared field.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    static void DrawMentoring()
    {
        card.Add(Bar());
        if (mentorInput == null)
        {
            // Reading the squad touches several game types, and the finished scene is sharper
            // than a half-painted one.
            var wait = Ui.Grow(Ui.Column());
            wait.style.alignItems = Align.Center;
            wait.style.justifyContent = Justify.Center;
            wait.Add(Ui.Text(Texts.Of("MentorReading"), 14, Ui.Dim));
            card.Add(wait);
            ReadMentoring();
            return;
        }
        // Only the first team's groups are drawn; with no team the list is empty and the scene is
        // built with no current groups.
        var team = mentorInput.Teams.FirstOrDefault();
        var groups = team?.Groups.Select(g => (g.Name, g.PlayerIds)).ToList()
            ?? new List<(string Name, IReadOnlyList<long> PlayerIds)>();
        var pool = mentorInput.Candidates;
        MentoringScene scene;
        if (mentorProposal)
        {
            // The suggestion is recomputed from the same pool on every redraw, and mentorSub20
            // goes to both the rules and the view.
            var proposal = MentoringRules.Suggest(pool, new MentoringOptions { IncludeSub20 = mentorSub20 });
            scene = MentoringView.Proposal(pool, proposal, groups, mentorSub20, Texts.Of);
        }
        else
        {
            scene = MentoringView.Now(pool, groups, Texts.Of);
        }
        // A person can appear in several teams; grouping by person keeps the first reference, so
        // ToDictionary never meets a duplicate key.
        var references = mentorInput.Teams.SelectMany(t => t.Players).GroupBy(p => p.Person)
            .ToDictionary(g => g.Key, g => g.First().Reference);
        var body = Ui.Grow(Ui.Column());
        card.Add(body);
        mentorStage = BuildStage(body, scene, references, groups.Count);
        mentorStage.References = references;
        mentorStage.Team = mentorInput.Teams.FirstOrDefault()?.Team;
        card.Add(MentorFoot(scene));
    }

    static void ReadMentoring()
    {
        // Redraws while waiting call this again, and this flag keeps a single read in flight.
        if (mentorReading) return;
        mentorReading = true;
        GameRead.MentoringCandidates(input =>
        {
            mentorReading = false;
            mentorInput = input;
            // If the page was left or the card is gone, the input is still kept for the next
            // visit, but nothing is redrawn.
            if (card != null && page == Page.Mentoring) Redraw();
        }, null, true);
    }

    static MentorStage BuildStage(VisualElement body, MentoringScene scene,
        IReadOnlyDictionary<long, TypedValue> references, int todayCount)
    {
        // Started records the unscaled time at which this stage was built.
        var stage = new MentorStage { Scene = scene, Started = Time.unscaledTime };
        var root = Ui.Grow(Ui.Box(back: Ui.Hex("#091416")));
        root.style.overflow = Overflow.Hidden;
        root.pickingMode = PickingMode.Position;
        body.Add(root);
        stage.Root = root;
        // Every position set in Place is in this fixed 1690-wide coordinate space; clicks are
        // mapped back into it with ToScene.
        var world = Ui.Box(SceneW, SceneH);
        world.style.position = Position.Absolute;
        world.style.left = world.style.top = 0;
        // A top-left origin keeps any scale on the world anchored to the same corner that the left
        // and top offsets measure from.
        world.style.transformOrigin = new StyleTransformOrigin(
            new TransformOrigin(Length.Percent(0), Length.Percent(0)));
        world.pickingMode = PickingMode.Ignore;
        root.Add(world);
        stage.World = world;
        world.Add(Grid());
        var helices = Ui.Fill(Ui.Box(), 0f);
        helices.pickingMode = PickingMode.Ignore;
        helices.generateVisualContent = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>((Action<MeshGenerationContext>)(ctx =>
        {
            // A painting exception is logged as a warning instead of escaping the
            // generateVisualContent callback.
            try { DrawHelices(ctx.painter2D, stage); }
            catch (Exception e) { TrainingAssistantPlugin.Logger.LogWarning($"[Training] helices: {e.Message}"); }
        }));
        stage.Helices = helices;
        // Place runs before the insert, so the grid sits at index 0 and every figure follows it
        // when the helix layer goes in at index 1.
        Place(stage, references);
        // Below the players, above the ground.
        world.Insert(1, helices);
        var speech = Ui.Column();
        speech.style.position = Position.Absolute;
        speech.style.top = 22;
        speech.style.left = speech.style.right = 0;
        speech.style.alignItems = Align.Center;
        speech.pickingMode = PickingMode.Ignore;
        var badge = Ui.Row(height: 24);
        Ui.Pad(badge, 0, 12, 0, 12);
        Ui.Round(badge, 12);
        badge.style.justifyContent = Justify.Center;
        // Yellow marks the suggested arrangement and teal the current one, for both the badge fill
        // and its border.
        var glow = mentorProposal ? Ui.Hex("#e9d364") : MentorTeal;
        badge.style.backgroundColor = Ui.Faded(glow, 0.12f);
        Ui.Border(badge, Ui.Faded(glow, 0.6f), 1);
        badge.Add(Ui.Text(Texts.Of(mentorProposal ? "MentorBadgeProposal" : "MentorBadgeNow"), 12, glow, true));
        speech.Add(Ui.Margin(badge, 0, 0, 8, 0));
        var title = Ui.Text(scene.Title, 24, Ui.White, true);
        title.style.unityTextAlign = TextAnchor.MiddleCenter;
        speech.Add(title);
        var reason = Ui.Paragraph(scene.Reason, 14, Ui.Hex("#c4c7cc"));
        reason.style.maxWidth = 680f;
        reason.style.unityTextAlign = TextAnchor.UpperCenter;
        speech.Add(Ui.Margin(reason, 8, 0, 0, 0));
        // The note is added only when the scene reports Fallback.
        if (scene.Fallback)
        {
            var note = Ui.Paragraph(Texts.Of("MentorFallbackNote"), 12.5f, Ui.Hex("#f0d9b0"));
            note.style.maxWidth = 620f;
            Ui.Pad(note, 7, 10, 7, 10);
            note.style.backgroundColor = Ui.Faded(Ui.Hex("#f5a30f"), 0.12f);
            note.style.borderLeftWidth = 3;
            note.style.borderLeftColor = Ui.Hex("#f5a30f");
            speech.Add(Ui.Margin(note, 10, 0, 0, 0));
        }
        root.Add(speech);
        stage.Speech = speech;
        root.Add(MentorControls());
        var notes = MentorNotes(scene, todayCount);
        root.Add(notes);
        var hint = Ui.Text(Texts.Of("MentorClickHint"), 12, Ui.Mute);
        hint.style.position = Position.Absolute;
        hint.style.right = 26;
        hint.style.bottom = 14;
        hint.pickingMode = PickingMode.Ignore;
        root.Add(hint);
        stage.Hint = hint;
        // The tooltip stays hidden until MentorHover shows it, and leaving the root hides it
        // again.
        var tip = Ui.Column(270);
        tip.style.position = Position.Absolute;
        tip.style.display = DisplayStyle.None;
        Ui.Pad(tip, 10, 12, 10, 12);
        tip.style.backgroundColor = Ui.Hex("#141c1d");
        Ui.Border(tip, Ui.Hex("#3c4a4c"), 1);
        Ui.Round(tip, 6);
        tip.pickingMode = PickingMode.Ignore;
        root.Add(tip);
        stage.Tip = tip;
        root.RegisterCallback<PointerMoveEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerMoveEvent>>((Action<PointerMoveEvent>)(e =>
        {
            try { MentorHover(stage, root.WorldToLocal(e.position)); }
            catch (Exception x) { TrainingAssistantPlugin.Logger.LogWarning($"[Training] mentoring hover: {x.Message}"); }
        })));
        root.RegisterCallback<PointerLeaveEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerLeaveEvent>>((Action<PointerLeaveEvent>)(_ => tip.style.display = DisplayStyle.None)));
        root.RegisterCallback<PointerDownEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerDownEvent>>((Action<PointerDownEvent>)(e =>
        {
            // Only the primary button changes focus.
            if (e.button != 0) return;
            try
            {
                var at = ToScene(stage, root.WorldToLocal(e.position));
                // The hit box spans 190 either side of the slot centre and runs from 190
                // above the slot to 170 below it, which reaches the mentees at Y+88.
                var hit = stage.Groups.FindIndex(g =>
                    at.x > g.X - 190 && at.x < g.X + 190 && at.y > g.Y - 190 && at.y < g.Y + 170);
                // Clicking the focused group again, or empty space, passes -1 and clears focus;
                // clicking another group moves focus to it.
                MentorFocus(stage, hit >= 0 && hit != stage.Focus ? hit : -1);
            }
            catch (Exception x) { TrainingAssistantPlugin.Logger.LogWarning($"[Training] mentoring click: {x.Message}"); }
        })));
        return stage;
    }

    static void Place(MentorStage stage, IReadOnlyDictionary<long, TypedValue> references)
    {
        var scene = stage.Scene;
        // With six or more groups the unassigned players get no slots at all.
        int alone = scene.Groups.Count >= 6 ? 0 : scene.Alone.Count;
        int count = scene.Groups.Count + alone;
        bool compact = count >= 6;
        // Crowded scenes shrink the side margins: 120 for up to four slots, 40 for five, and 24
        // from six on.
        float margin = compact ? 24 : count >= 5 ? 40 : 120;
        // For three slots: margin 120 gives spacing (1690 − 240) / 3 ≈ 483.3, so slot 0 is centred
        // at x ≈ 361.7 and slot 1 at 845.
        float spacing = (SceneW - 2 * margin) / Math.Max(1, count);
        // Odd slots sit 50 lower, so neighbouring groups alternate in height.
        Vector2 Slot(int id) => new(margin + spacing * (id + 0.5f), id % 2 == 1 ? 445 : 395);
        // Mentees sit gap to each side of the slot centre: 118 at most, or 31% of the spacing when
        // slots are narrow, e.g. 6 slots give spacing 273.7 and gap ≈ 84.8.
        float gap = Math.Min(118, spacing * 0.31f);
        // In compact mode a caption is as wide as its slot minus 6, so neighbouring captions
        // cannot overlap; otherwise it is a fixed 320.
        captionWidth = compact ? spacing - 6f : 320f;
        for (int i = 0; i < scene.Groups.Count; i++)
        {
            var group = scene.Groups[i];
            var at = Slot(i);
            var placed = new PlacedGroup { Group = group, X = at.x, Y = at.y,
                Mentor = new Vector2(at.x, at.y - 105),
                A = new Vector2(at.x - gap, at.y + 88), B = new Vector2(at.x + gap, at.y + 88) };
            // A group that harms its mentees is drawn in red throughout, including its glow.
            var tone = group.Harms ? MentorRed : MentorGold;
            placed.Tutor.Add(SceneGlow(placed.Mentor, 70, tone));
            placed.Tutor.Add(Face(group.Mentor, references, placed.Mentor, 27, tone));
            placed.Tutor.Add(Caption(group.Name, placed.Mentor.x, placed.Mentor.y - 62, 12, Ui.Hex("#8b8e93")));
            placed.Tutor.Add(Caption(group.Mentor.Name, placed.Mentor.x, placed.Mentor.y + 44, 15, tone, true));
            placed.Tutor.Add(Caption($"{group.Mentor.Label} · {group.Mentor.HierarchyWord}", placed.Mentor.x, placed.Mentor.y + 62, 11.5f, Ui.Hex("#a9adb3")));
            placed.Tutor.Add(Caption(group.Line, placed.Mentor.x, placed.Mentor.y + 78, 11.5f, group.Problem ? Ui.Hex("#ff8a6a") : MentorTeal));
            // At most two mentees are drawn per tutor, however many the group holds.
            for (int j = 0; j < group.Mentees.Count && j < 2; j++)
            {
                var mentee = group.Mentees[j];
                var pos = placed.At(j);
                // The at-risk red overrides the effect colour, which is looked up by the effect's
                // integer value.
                var ring = mentee.AtRisk ? MentorRed : EffectColors[(int)mentee.Effect];
                placed.Young.Add(SceneGlow(pos, 34, ring));
                placed.Young.Add(Face(mentee.Player, references, pos, 22, ring));
                placed.Young.Add(Caption(mentee.Player.Name, pos.x, pos.y + 38, 13.5f, Ui.White, true));
                placed.Young.Add(Caption($"{mentee.Player.Age} · {mentee.Player.Position}", pos.x, pos.y + 55, 11, Ui.Hex("#8b8e93")));
                placed.Young.Add(Caption(mentee.Player.Label, pos.x, pos.y + 70, 11.5f, Ui.Hex("#b9bcc1")));
                // Compact mode draws no effect words; otherwise each word is kept with its mentee
                // index, its own index, the word count and which side it is on, and gets no
                // position here.
                for (int k = 0; !compact && k < mentee.Words.Count; k++)
                {
                    var word = Ui.Text(mentee.Words[k], 11.5f, mentee.AtRisk ? Ui.Hex("#ff9a7d") : Ui.Hex("#d7f3ef"));
                    word.style.position = Position.Absolute;
                    word.style.width = 170;
                    // Words beside a mentee to the left of the tutor align right, and the others
                    // align left.
                    word.style.unityTextAlign = pos.x < placed.Mentor.x ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
                    word.pickingMode = PickingMode.Ignore;
                    word.style.opacity = 0;
                    placed.Words.Add((word, j, k, mentee.Words.Count, pos.x < placed.Mentor.x));
                }
            }
            stage.Groups.Add(placed);
        }
        for (int i = 0; i < alone; i++)
        {
            var note = scene.Alone[i];
            var at = Slot(scene.Groups.Count + i);
            // An unassigned player sits 40 above the slot line, between the tutor row and the
            // mentee row.
            var mid = new Vector2(at.x, at.y - 40);
            var parts = new List<VisualElement>
            {
                SceneGlow(mid, 50, MentorGold),
                Face(note.Player, references, mid, 27, Ui.Faded(MentorGold, 0.55f)),
                Caption(note.Player.Name, mid.x, mid.y + 44, 15f, Ui.Hex("#c9a94a"), true),
                Caption($"{note.Player.Label} · {note.Player.HierarchyWord}", mid.x, mid.y + 62, 11.5f, Ui.Hex("#8b8e93")),
                Caption(note.Line, mid.x, mid.y + 84, 12, Ui.Hex("#f0a07f")),
            };
            stage.Alone.Add((note, mid, parts));
        }
        // Tutor parts go in before mentee parts, and all before the words, so later elements draw
        // on top.
        foreach (var part in stage.Groups.SelectMany(g => g.Tutor.Concat(g.Young)).Concat(stage.Alone.SelectMany(a => a.Parts)))
        {
            part.style.opacity = 0;
            stage.World.Add(part);
        }
        foreach (var word in stage.Groups.SelectMany(g => g.Words)) stage.World.Add(word.Block);
    }

    static VisualElement Face(MentoringCandidate player, IReadOnlyDictionary<long, TypedValue> references,
        Vector2 at, float radius, Color ring)
    {
        // A missing reference leaves the default value, which is still passed on to
        // PlayerPhotos.For.
        references.TryGetValue(player.Person, out var reference);
        var portrait = PlayerPhotos.For(player.Person, reference, (int)(radius * 2));
        portrait.style.position = Position.Absolute;
        portrait.style.left = at.x - radius;
        portrait.style.top = at.y - radius;
        // The larger tutor and unassigned portraits (radius 27) get a 3 px border, and mentees
        // (radius 22) get 2.4.
        Ui.Border(portrait, ring, radius > 24 ? 3 : 2.4f);
        portrait.pickingMode = PickingMode.Ignore;
        return portrait;
    }

    /// One line under a body, the way a room's name sits under a room.
    static Label Caption(string text, float x, float y, float size, Color color, bool bold = false)
    {
        // Null text becomes an empty label instead of being passed on.
        var label = Ui.Cut(Ui.Text(text ?? "", size, color, bold));
        label.style.whiteSpace = WhiteSpace.NoWrap;
        label.style.position = Position.Absolute;
        label.style.width = captionWidth;
        // The label is centred on x across the captionWidth set by Place.
        label.style.left = x - captionWidth / 2f;
        // It is raised by three quarters of the font size, e.g. 15 px text at y 100 gets a top of
        // 88.75.
        label.style.top = y - size * 0.75f;
        label.style.unityTextAlign = TextAnchor.MiddleCenter;
        label.pickingMode = PickingMode.Ignore;
        return label;
    }

    /// A soft round glow behind a figure.
    static VisualElement SceneGlow(Vector2 at, float radius, Color color)
    {
        // The texture is built once and then shared by every glow, on every stage.
        if (glowTexture == null)
        {
            glowTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.DontUnloadUnusedAsset };
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // The centre is 31.5, so the even 64-pixel grid falls off symmetrically: alpha
                    // is 1 − distance/32, e.g. pixel (0, 31) has d ≈ 0.984 and alpha ≈ 0.016, and
                    // the corners clamp to 0.
                    float d = Mathf.Sqrt((x - 31.5f) * (x - 31.5f) + (y - 31.5f) * (y - 31.5f)) / 32f;
                    glowTexture.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(1 - d)));
                }
            glowTexture.Apply();
        }
        var glow = Ui.Box(radius * 2, radius * 2);
        glow.style.position = Position.Absolute;
        glow.style.left = at.x - radius;
        glow.style.top = at.y - radius;
        glow.style.backgroundImage = new StyleBackground(glowTexture);
        // The tint fades the colour to 0.28, which keeps the glow faint behind the portrait.
        glow.style.unityBackgroundImageTintColor = Ui.Faded(color, 0.28f);
        glow.pickingMode = PickingMode.Ignore;
        return glow;
    }
}
