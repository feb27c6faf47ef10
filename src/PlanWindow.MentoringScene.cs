/*
 * Draws and animates the mentoring scene: a faint grid, double helices from each mentor to up to
 * two mentees, a dashed pull arrow, fading cards, a hover tooltip and a side panel for the focused
 * group. TickMentoring runs per call as the frame clock: it eases a camera toward the focused
 * group, writes scale and translate onto World, fades cards by Arrival timing, pins word blocks
 * onto the moving helix and marks Helices for repaint. MentorHover maps the pointer back through
 * the ShiftX, ShiftY and Scale that TickMentoring stored. MentorFocus sets Focus, which dims every
 * other group to 15% and retargets the camera. MentorControls flips the shared mentorProposal and
 * mentorSub20 flags and then calls Redraw.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

internal static partial class PlanWindow
{
    // Faint background grid over the whole scene canvas.
    static VisualElement Grid()
    {
        var grid = Ui.Fill(Ui.Box(), 0);
        // Picking is ignored so the grid never takes hover or clicks meant for the cards beneath
        // it.
        grid.pickingMode = PickingMode.Ignore;
        // generateVisualContent needs an Il2Cpp delegate, so the managed lambda is converted
        // through DelegateSupport.
        grid.generateVisualContent = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(
            new Action<MeshGenerationContext>(ctx =>
            {
                var p = ctx.painter2D;
                p.strokeColor = new Color(0.3137255f, 0.627451f, 0.6666667f, 0.05f);
                p.lineWidth = 1;
                p.BeginPath();
                // Vertical lines every 34 units up to x = 1666, the last step below 1690; all
                // segments share one path and a single Stroke.
                for (float x = 0; x < SceneW; x += 34)
                {
                    p.MoveTo(new Vector2(x, 0));
                    p.LineTo(new Vector2(x, SceneH));
                }
                for (float y = 0; y < SceneH; y += 34)
                {
                    p.MoveTo(new Vector2(0, y));
                    p.LineTo(new Vector2(SceneW, y));
                }
                p.Stroke();
            }));
        return grid;
    }

    /// <summary>
    /// Cubic ease-out clamped to [0,1]: x = 0.5 gives 1 - 0.125 = 0.875, fast at first and settling
    /// at the end.
    /// </summary>
    static float EaseOut(float x) => x <= 0 ? 0 : x >= 1 ? 1 : 1 - Mathf.Pow(1 - x, 3);

    // Shared arrival gate for the lines, the cards and the rail.
    static (float, float) Arrival(MentorStage stage, int i)
    {
        // Both values are clamped to [0,1]; group i is staggered 0.42 s later. The first starts
        // 0.15 s after Started and runs over 0.4 s, the second starts 0.45 s after and
        // lasts 0.7 s. Group 2 at t = 1.6 gives a second value of (1.6 - 0.45 - 0.84) / 0.7 ≈
        // 0.44.
        float t = Time.unscaledTime - stage.Started;
        return (Mathf.Clamp01((t - 0.15f - .42f * i) / 0.4f), Mathf.Clamp01((t - .45f - .42f * i) / 0.7f));
    }

    static (Vector2 Point, float Depth) HelixPoint(Vector2 from, Vector2 to, float s, int side, float amplitude, float phase)
    {
        // n is the unit normal to the line. The wave makes three full turns as s goes 0 to 1, and
        // side 1 is shifted by π so the strands mirror. The cosine comes back as a depth in
        // [-1,1].
        var d = to - from;
        var n = new Vector2(-d.y, d.x) / d.magnitude;
        float wave = s * 3 * Mathf.PI * 2 + phase + (side == 1 ? Mathf.PI : 0);
        return (from + d * s + n * (Mathf.Sin(wave) * amplitude), Mathf.Cos(wave));
    }

    // A double helix from each mentor to her mentees, front strand bright and back
    // strand dark, growing in as the group arrives.
    static void DrawHelices(Painter2D p, MentorStage stage)
    {
        float now = Time.unscaledTime;
        p.lineCap = LineCap.Round;
        for (int g = 0; g < stage.Groups.Count; g++)
        {
            var placed = stage.Groups[g];
            (_, float flow) = Arrival(stage, g);
            if (flow <= 0) continue;
            // While any group is focused, every other group is drawn at 15%.
            float gain = stage.Focus >= 0 && stage.Focus != g ? .15f : 1;
            // Only the first two mentees get a helix, matching the two At(i) anchors that
            // MentorHover also tests.
            for (int i = 0; i < placed.Group.Mentees.Count && i < 2; i++)
            {
                var player = placed.Group.Mentees[i];
                // In the current view, a mentee who is not at risk is drawn at 75% alpha.
                bool faded = !mentorProposal && !player.AtRisk;
                Helix(p, placed.Mentor, placed.At(i), player.Effect, player.AtRisk, now, flow, gain * (faded ? .75f : 1f));
            }
            // The pull arrow appears only once flow reaches 1, after the helices have fully grown.
            if (placed.Group.Pull != null && flow >= 1)
                PullLine(p, placed, now, gain);
        }
    }

    static void Helix(Painter2D p, Vector2 from, Vector2 to, MentoringEffect effect, bool risk,
                      float t, float flow, float alpha)
    {
        // amp drives the amplitude (7 + 9·amp), the spin speed (1.6 + amp) and the strand width.
        float amp = EffectStrength[(int)effect];
        var tone = risk ? MentorRed : EffectColors[(int)effect];
        float distance = (to - from).magnitude;
        // A distance of 300 gives end = 0.9, stopping the helix 30 units short of the anchor.
        float end = 1 - 30f / distance;   // the mentee's card, not her anchor
        float amplitude = 7 + 9 * amp;
        float phase = t * (1.6f + amp);
        // reach grows from HelixStart to end with eased flow; rungs past it are skipped and
        // strands are clipped at it.
        float reach = HelixStart + (end - HelixStart) * EaseOut(flow);
        // Rungs; at risk every third one is broken in the middle.
        for (int i = 0; i < 9; i++)
        {
            // Nine rungs sit at the midpoints of nine equal slices; alpha runs from 0.25 to 0.6
            // with strand 0's depth.
            float s = HelixStart + (end - HelixStart) * (i + .5f) / 9;
            if (s > reach) break;
            (Vector2 a, float depth) = HelixPoint(from, to, s, 0, amplitude, phase);
            Vector2 b = HelixPoint(from, to, s, 1, amplitude, phase).Point;
            // i % 3 == 1 picks rungs 1, 4 and 7; each of these is drawn as two stubs with a gap
            // from 35% to 65%.
            bool broken = risk && i % 3 == 1;
            p.strokeColor = Ui.Faded(broken ? MentorRungGrey : tone, (.25f + .35f * Mathf.Abs(depth)) * alpha);
            p.lineWidth = broken ? 1 : 2;
            p.BeginPath();
            if (broken)
            {
                p.MoveTo(a);
                p.LineTo(Vector2.Lerp(a, b, .35f));
                p.MoveTo(Vector2.Lerp(a, b, .65f));
                p.LineTo(b);
            }
            else
            {
                p.MoveTo(a);
                p.LineTo(b);
            }
            p.Stroke();
        }
        // Both strands: brightness and width follow depth.
        for (int side = 0; side < 2; side++)
        {
            var strand = side == 1 ? tone : risk ? MentorDarkRed : MentorGold;
            // Each strand is 16 segments of four sub-steps out of 64. Every segment has its own
            // path so it can take its own colour and width, sampled half a segment ahead at its
            // midpoint.
            for (int k = 0; k < 64; k += 4)
            {
                float s = HelixStart + (end - HelixStart) * k / 64;
                if (s > reach) break;
                float bright = (HelixPoint(from, to, s + (end - HelixStart) * 4f / 64f / 2, side, amplitude, phase).Depth + 1) / 2;
                // Width and brightness both rise with amplitude.
                p.strokeColor = Ui.Faded(strand, (.25f + .75f * bright) * alpha);
                p.lineWidth = 1.5f + 2.5f * bright * (.6f + .6f * amp);
                p.BeginPath();
                p.MoveTo(HelixPoint(from, to, s, side, amplitude, phase).Point);
                for (int step = 1; step <= 4; step++)
                {
                    // Min with reach clips the last segment exactly at reach, so the strand grows
                    // smoothly rather than in segment-sized jumps.
                    float at = Mathf.Min(reach, HelixStart + (end - HelixStart) * (k + step) / 64);
                    p.LineTo(HelixPoint(from, to, at, side, amplitude, phase).Point);
                }
                p.Stroke();
            }
        }
    }

    // The pull as a marching dashed line between the two rims, with an arrowhead.
    static void PullLine(Painter2D p, PlacedGroup g, float t, float alpha)
    {
        // The arrow starts at the rim of the Pull.From player: A if that is the first mentee,
        // otherwise B.
        var rim = g.Group.Pull.From.Person == g.Group.Mentees[0].Player.Person ? g.A : g.B;
        var endpoint = rim == g.A ? g.B : g.A;
        var d = (endpoint - rim).normalized;
        // Both ends are inset 30 units so the line runs between the card rims.
        var a = rim + d * 30;
        var b = endpoint - d * 30;   // the protégé's rim
        float length = (b - a).magnitude;
        // drift cycles through 0–11 at 14 units per second. The dash period is 11, with 6 on and 5
        // off. Starting at drift - 11 keeps a partial dash at the start: with drift 8, the dashes
        // are 0–3 (clipped from -3), 8–14 and 19–25.
        float drift = t * 14 % 11;
        p.strokeColor = Ui.Faded(MentorRed, 0.85f * alpha);
        p.lineWidth = 2;
        p.BeginPath();
        // Dashes are clipped to the run, not skipped whole.
        for (float at = drift - 11; at < length; at += 11)
        {
            float left = Mathf.Max(0, at);
            float right = Mathf.Min(length, at + 6);
            if (right <= left) continue;
            p.MoveTo(a + d * left);
            p.LineTo(a + d * right);
        }
        p.Stroke();
        // Arrowhead at rim B.
        var n = new Vector2(-d.y, d.x);
        p.fillColor = Ui.Faded(MentorRed, .9f * alpha);
        p.BeginPath();
        p.MoveTo(b);
        p.LineTo(b - d * 9 + n * 5);
        p.LineTo(b - d * 9 - n * 5);
        p.ClosePath();
        p.Fill();
    }

    static void TickMentoring()
    {
        // Stop once the panel is gone.
        var stage = mentorStage;
        if (stage?.Root?.panel == null || page != Page.Mentoring) return;
        var rect = stage.Root.layout;
        // Layout is NaN before the first layout pass; nothing is placed until the width is at
        // least 10.
        if (float.IsNaN(rect.width) || rect.width < 10) return;
        // Fit scales the 1690-by-SceneH scene uniformly into the root.
        stage.Fit = Mathf.Min(rect.width / SceneW, rect.height / SceneH);
        var focused = stage.Focus >= 0 ? stage.Groups[stage.Focus] : null;
        // The target is the focused group at zoom 1.75 (6 units above its centre), otherwise scene
        // point (845, 369) at zoom 1.
        float tx = focused != null ? focused.X : 845;
        float ty = focused != null ? focused.Y - 6 : 369;
        float ts = focused != null ? 1.75f : 1;
        // Glide rather than snap.
        stage.CamX += (tx - stage.CamX) * .12f;
        stage.CamY += (ty - stage.CamY) * .12f;
        stage.CamS += (ts - stage.CamS) * .12f;
        // When focused, the centre moves to the middle of width minus 400, clear of the 360-wide
        // panel; a width of 1400 gives 500.
        float scale = stage.CamS * stage.Fit, cardCentre = focused != null ? (rect.width - 400) / 2 : rect.width / 2;
        stage.Scale = scale;
        // These are stored so that ToScene can invert the transform for hover tests.
        stage.ShiftX = cardCentre - stage.CamX * scale;
        stage.ShiftY = rect.height / 2 - stage.CamY * scale;
        stage.World.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1)));
        stage.World.style.translate = new StyleTranslate(new Translate(stage.ShiftX, stage.ShiftY));
        float now = Time.unscaledTime;
        for (int g = 0; g < stage.Groups.Count; g++)
        {
            var placed = stage.Groups[g];
            (float tutor, float flow) = Arrival(stage, g);
            float gain = stage.Focus >= 0 && stage.Focus != g ? .15f : 1;
            foreach (var card in placed.Tutor)
                card.style.opacity = Mathf.Clamp01(tutor * 1.5f) * gain;
            foreach (var card in placed.Young)
                card.style.opacity = EaseOut(flow) * gain;
            // Each block follows mentee i's strand 0 using the same amplitude and phase as Helix.
            // It is frozen at 0.5 of the run for a single line, otherwise at 0.2 + 0.6·line,
            // measured from HelixStart to end.
            foreach (var (block, i, line, total, onLeft) in placed.Words)
            {
                var mentee = placed.Group.Mentees[i];
                var anchor = placed.At(i);
                float amp = EffectStrength[(int)mentee.Effect];
                float span = (anchor - placed.Mentor).magnitude;
                float end = 1 - 30f / span;   // the mentee's card
                float frozen = HelixStart + (end - HelixStart) * (total <= 1 ? .5f : 0.2f + .6f * line);
                (Vector2 point, float depth) = HelixPoint(placed.Mentor, anchor, frozen, 0, 7 + 9 * amp, now * (1.6f + amp));
                // Blocks marked onLeft sit 170 wide plus a 16-unit gap to the left of the point; the
                // others sit 16 to the right.
                block.style.left = onLeft ? point.x - 16 - 170 : point.x + 16;
                block.style.top = point.y - 9;
                // Blocks show only once fully arrived and while the strand faces front (depth >
                // 0.15), with opacity equal to depth.
                block.style.opacity = flow >= 1 && depth > .15f ? depth * gain : 0;
            }
        }
        // Lone notes have no line to lead: they rise a beat late.
        foreach (var (_, _, cards) in stage.Alone)
        {
            // Lone notes start 0.2 s after the last group's 0.42 s slot and fade in over 0.5 s;
            // with three groups they begin at 1.46 s.
            float sinceLone = Time.unscaledTime - stage.Started - 0.2f - 0.42f * stage.Groups.Count;
            foreach (var card in cards)
                card.style.opacity = Mathf.Clamp01(sinceLone / .5f) * (stage.Focus >= 0 ? .15f : 1);
        }
        stage.Helices.MarkDirtyRepaint();
    }

    /// <summary>
    /// Undoes translate-then-scale: pointer-local coordinates minus the shift, divided by Scale.
    /// </summary>
    static Vector2 ToScene(MentorStage stage, Vector2 local) =>
        new((local.x - stage.ShiftX) / stage.Scale, (local.y - stage.ShiftY) / stage.Scale);

    static void MentorHover(MentorStage stage, Vector2 local)
    {
        // Hit radii are 30 for a mentor, 25 for a mentee and 30 for a lone note. A mentor hit ends
        // the search at once, a later mentee overwrites an earlier one, and the first group with
        // any hit stops the loop.
        var s = ToScene(stage, local);
        (MentoringCandidate who, string why, bool risk)? hit = null;
        foreach (var g in stage.Groups)
        {
            if ((s - g.Mentor).magnitude < 30) { hit = (g.Group.Mentor, g.Group.MentorWhy, g.Group.Harms); break; }
            for (int i = 0; i < g.Group.Mentees.Count && i < 2; i++)
                if ((s - g.At(i)).magnitude < 25) hit = (g.Group.Mentees[i].Player, g.Group.Mentees[i].Why, g.Group.Mentees[i].AtRisk);
            if (hit != null) break;
        }
        if (hit == null)
            foreach (var (note, anchor, _) in stage.Alone)
                if ((s - anchor).magnitude < 30) hit = (note.Player, note.Why, false);
        if (hit == null)
        {
            stage.Tip.style.display = DisplayStyle.None;
            stage.TipFor = null;
            return;
        }
        var (who, why, risk) = hit.Value;
        var tip = stage.Tip;
        // Content is rebuilt only when the hovered person changes; otherwise the tip is only
        // moved.
        if (stage.TipFor != who)
        {
            stage.TipFor = who;
            tip.Clear();
            tip.Add(Ui.Text(who.Name, 14, Ui.White, bold: true));
            tip.Add(Ui.Text($"{Texts.Of("MentorWhyAge", who.Age).TrimEnd('.')}, {who.Position}", 12.5f, Ui.Plain));
            tip.Add(Ui.Text($"{who.Label} · {who.HierarchyWord}", 12.5f, Ui.Plain));
            if (!string.IsNullOrEmpty(why)) tip.Add(Ui.Margin(Ui.Paragraph(why, 12.5f, risk ? MentorRed : Ui.Hex("#b9d6d2")), 6, 0, 0, 0));
        }
        tip.style.display = DisplayStyle.Flex;
        var layout = stage.Root.layout;
        // The tip flips to the left of the pointer when x + 286 would pass the right edge, and its
        // top is capped at height - 150.
        tip.style.left = local.x + 286 > layout.width ? local.x - 276 : local.x + 16;
        tip.style.top = Mathf.Min(local.y + 12, layout.height - 150);
    }

    // Focus: the scene dims and pans on click, this panel carries the detail.
    static void MentorFocus(MentorStage stage, int index)
    {
        VisualElement Why(string text, Color color)
        {
            var line = Ui.Paragraph(text, 12.5f, color);
            line.style.marginTop = 5;
            line.style.paddingLeft = 9;
            line.style.borderLeftWidth = 2;
            line.style.borderLeftColor = Ui.Hex("#2f5552");
            return line;
        }
        // An index of -1 clears focus: it removes the panel and restores the speech and hint
        // opacity, which stay at 0 while a group is focused.
        stage.Focus = index;
        stage.Panel?.RemoveFromHierarchy();
        stage.Panel = null;
        stage.Speech.style.opacity = stage.Hint.style.opacity = index < 0 ? 1 : 0;
        if (index < 0) return;
        var group = stage.Groups[index].Group;
        var panel = Ui.Column(360);
        panel.style.position = Position.Absolute;
        panel.style.right = 22;
        panel.style.top = 118;
        panel.style.bottom = 16;
        Ui.Pad(panel, 16, 18, 16, 18);
        panel.style.backgroundColor = new Color(0.05490196f, 0.08627451f, 0.09411765f, 0.97f);
        Ui.Border(panel, Ui.Hex("#2f3d3f"), 1);
        Ui.Round(panel, 8);
        panel.pickingMode = PickingMode.Position;
        // The panel is pinned 118 from the top and 16 from the bottom; a growing ScrollView lets
        // long groups scroll inside it.
        var scroll = Ui.Grow<ScrollView>(ThinScroll());
        panel.Add(scroll);
        void AddTo(VisualElement block)
        {
            scroll.Add(block);
        }
        AddTo(Ui.Margin(Ui.Text(group.Name, 16, Ui.White, bold: true), 0, 0, 10, 0));
        void AddMentor(ScrollView list, MentoringCandidate mentor) => new MentorList { scroll = list, stage = stage }.AddCandidate(mentor);
        AddTo(Ui.Text(Texts.Of(mentorProposal ? "MentorPanelMentor" : "MentorPanelMarks"), 11, MentorTeal));
        AddMentor(scroll, group.Mentor);
        if (group.Passes.Count > 0)
            AddTo(Ui.Margin(Ui.Text(
                Texts.Of("MentorWhyPasses", string.Join(", ", group.Passes.Select(k => Texts.Of("MentorStrength" + k)))),
                12.5f, Ui.Hex("#e9d364")), 6, 0, 0, 0));
        AddTo(Why(group.MentorWhy, Ui.Hex("#b9d6d2")));
        foreach (var mentee in group.Mentees)
        {
            var block = Ui.Column();
            block.style.marginTop = 12;
            block.style.paddingTop = 10;
            block.style.borderTopWidth = 1;
            block.style.borderTopColor = Ui.Hex("#23302f");
            scroll.Add(block);
            if (mentorProposal)
                block.Add(Ui.Text(Texts.Of(mentee.Player.Youth ? "MentorPanelYoungSub20" : "MentorPanelYoung"), 11, MentorTeal));
            var name = Ui.Row();
            name.Add(Ui.Text(mentee.Player.Name, 13.5f, Ui.White, bold: true));
            name.Add(Ui.Margin(Ui.Text($"{mentee.Player.Age} · {mentee.Player.Position}", 11.5f, Ui.Mute), 0, 0, 0, 5));
            block.Add(name);
            block.Add(Ui.Text(mentee.Player.Label + " · " + mentee.Player.HierarchyWord, 12.5f, Ui.Plain));
            // Any effect other than the three named ones falls back to Significant.
            string key = mentee.Effect switch
            {
                MentoringEffect.None => "None",
                MentoringEffect.Slight => "Slight",
                MentoringEffect.Medium => "Medium",
                _ => "Significant",
            };
            block.Add(Ui.Text(Texts.Of("MentorEffectLine", Texts.Of("MentorEffect" + key)), 12.5f,
                mentee.AtRisk ? MentorRed : EffectColors[(int)mentee.Effect]));
            block.Add(Why(mentee.Why, mentee.AtRisk ? MentorRed : Ui.Hex("#b9d6d2")));
        }
        // The proposal always ends with the safe message; the current view shows group.Line,
        // marked ✕ or ✓ by Problem.
        AddTo(mentorProposal
            ? Ui.Margin(Ui.Paragraph(Texts.Of("MentorPanelSafe"), 12.5f, Ui.Good), 12, 0, 0, 0)
            : Ui.Margin(Ui.Paragraph((group.Problem ? "✕ " : "✓ ") + group.Line,
                12.5f, group.Problem ? MentorRed : Ui.Good), 12, 0, 0, 0));
        var back = Ui.Text(Texts.Of("MentorPanelBack"), 12, Ui.Hex("#8b8e93"));
        // The back link re-enters MentorFocus with -1, which removes this panel.
        Ui.OnClick(back, () => MentorFocus(stage, -1));
        AddTo(Ui.Margin(back, 14, 0, 0, 0));
        stage.Root.Add(panel);
        stage.Panel = panel;
    }

    // The switch between the current pairings and the proposal, the sub-20 option,
    // and the legend of effect colours.
    static VisualElement MentorControls()
    {
        VisualElement View(string text, bool on, bool enabled, Action click)
        {
            var pill = Ui.Row(height: 30);
            Ui.Pad(pill, 0, 14, 0, 14);
            pill.style.justifyContent = Justify.Center;
            pill.style.backgroundColor = on ? Ui.OptionOn : new Color(.118f, .118f, .118f, .85f);
            Ui.Border(pill, on ? Ui.Hex("#aaaaaa") : Ui.OptionLine, 1);
            pill.Add(Ui.Text(text, 12.5f, on ? Ui.White : Ui.Hex("#d3d5da")));
            pill.style.opacity = enabled ? 1 : .4f;
            if (enabled) Ui.OnClick(pill, click);
            return pill;
        }
        var root = Ui.Column();
        root.style.position = Position.Absolute;
        root.style.right = 22;
        root.style.top = 20;
        root.style.alignItems = Align.FlexEnd;
        var toggle = Ui.Row();
        // Each pill acts only when it changes the state; choosing the proposal also sets
        // mentorGenerated.
        var current = View(Texts.Of("MentorViewNow"), !mentorProposal, true, () =>
        {
            if (mentorProposal) { mentorProposal = false; Redraw(); }
        });
        current.style.borderTopLeftRadius = 15;
        current.style.borderBottomLeftRadius = 15;
        var proposal = View(Texts.Of("MentorViewProposal"), mentorProposal, true, () =>
        {
            if (!mentorProposal) { mentorProposal = mentorGenerated = true; Redraw(); }
        });
        proposal.style.borderTopRightRadius = 15;
        proposal.style.borderBottomRightRadius = 15;
        // The -1 margin overlaps the two 1-unit borders.
        proposal.style.marginLeft = -1;   // one frame around the pair
        toggle.Add(current);
        toggle.Add(proposal);
        root.Add(toggle);

        var sub20 = Ui.Row(height: 30);
        Ui.Pad(sub20, 0, 14, 0, 10);
        sub20.style.backgroundColor = new Color(.118f, .118f, .118f, .85f);
        Ui.Border(sub20, Ui.OptionLine, 1);
        Ui.Round(sub20, 15);
        var sub20Box = Ui.Box(16, 16, mentorSub20 ? Ui.Hex("#d4bb3a") : Color.clear);
        Ui.Border(sub20Box, Ui.Hex("#d4bb3a"), 1);
        Ui.Round(sub20Box, 3);
        sub20Box.style.justifyContent = Justify.Center;
        sub20Box.style.alignItems = Align.Center;
        if (mentorSub20) sub20Box.Add(Ui.Text("✓", 11, Ui.Hex("#191919")));
        sub20.Add(Ui.Margin(sub20Box, 0, 8, 0, 0));
        sub20.Add(Ui.Text(Texts.Of("MentorIncludeSub20"), 12.5f, Ui.Hex("#d3d5da")));
        // Each click flips the flag and rebuilds through Redraw, which also redraws this box's
        // tick.
        Ui.OnClick(sub20, () => { mentorSub20 = !mentorSub20; Redraw(); });
        root.Add(Ui.Margin(sub20, 10, 0, 0, 0));
        var legend = Ui.Row();
        legend.Add(Ui.Text(Texts.Of("MentorLegend"), 11.5f, Ui.Hex("#9a9da2")));
        var keys = new[] { "MentorEffectNone", "MentorEffectSlight", "MentorEffectMedium", "MentorEffectSignificant" };
        // Legend dots use EffectColors indices 0–3, in the same order as the effect keys the panel
        // uses.
        for (int i = 0; i < 4; i++)
        {
            var dot = Ui.Box(8, 8, EffectColors[i]);
            Ui.Round(dot, 4);
            legend.Add(Ui.Margin(dot, 0, 5, 0, 10));
            legend.Add(Ui.Text(Texts.Of(keys[i]), 11.5f, Ui.Hex("#9a9da2")));
        }
        root.Add(Ui.Margin(legend, 10, 0, 0, 0));
        return root;
    }

}
