/*
 * Watches the game's screens on a timer and attaches two entry points into the training planner: a
 * gold button in the calendar's month-selector row, and a card placed absolutely beside a week
 * message's right-most tile. Tick is the only driver. Each call first steps the padlocks over both
 * entry elements, then, while ScreenWatch is looking and the planner window is closed, re-reads
 * the screen at a throttled rate. The static fields hold the placed elements and the card's read
 * state, shared by every method here, and Remove resets them so the next Tick builds everything
 * anew. The card's contents arrive later through PlanWindow.ReadForCard and are drawn by FillCard
 * as seven day frames plus a summary line, which hovering a day swaps for that day's own line.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant
{
    // Where the assistant appears in the game: CheckButton() adds the
    // Training Assistant button beside the calendar's month selector, and
    // CheckMessage() adds the training card beside a week's message.
    internal static class EntryPoints
    {
        // An element only the page the entry button belongs on holds,
        // whichever tab it's opened on.
        private const string TrainingCalendarMarker = "HasData";
        /// <summary>
        /// The month selector's name; its direct parent is the row the button is added to.
        /// </summary>
        private const string MonthRow = "MonthDropdown";
        private const string ButtonName = "training-assistant-button";
        private const string WeekPreviewTitle = "TrainingTitleLink";     // a week's message preview in the list
        private const string Weeks = "Weeks";                                   // the week's panel the sessions are read from
        private const string AttachmentsHeading = "AttachmentsIcon";            // a week's layout grid holds one
        /// <summary>
        /// The card's element name, which LastTile also checks so the card never counts as a
        /// message tile.
        /// </summary>
        private const string CardName = "training-assistant-card";

        // The message card's size as the mock lays it out.
        private const float MockCardHeight = 182f; // the week message's height in that mock
        /// <summary>
        /// Width and gap are multiplied by cardScale, while the card's height is always taken from
        /// the tile itself.
        /// </summary>
        private const float MockCardWidth = 464f;
        private const float MockGap = 20f;        // the gap to the tile
        /// <summary>
        /// Only the blank strip uses this; the filled chart has one frame per day in the facts'
        /// week.
        /// </summary>
        private const int DaysInWeek = 7;

        // The card: the tile's back tinted towards gold, and one gold line around.
        private const float CardTint = 0.08f; // the tile's back, kept under the gold; hover pushes further
        /// <summary>
        /// Both tints are Color.Lerp weights towards Ui.Gold, where 0 keeps the tile's back and 1
        /// is pure gold.
        /// </summary>
        private const float CardHoverTint = 0.13f;
        /// <summary>
        /// Pulse also uses this as the ring's starting opacity, which then fades to zero over each
        /// round.
        /// </summary>
        private const float CardLineTint = 0.6f; // the gold line mixed into the back

        // The game's classes are set on a frame or two after the element is added — read them then.
        private const float SkinReadSeconds = 0.3f;

        // The screen is read often while it was only just opened, less often after that.
        private const float LookFast = 0.12f;
        /// <summary>
        /// Tick reads every 0.12 s during the first second of ScreenWatch.LookingFor, and every 0.5
        /// s after that.
        /// </summary>
        private const float LookSlow = 0.5f;
        private const float FastFor = 1f;

        private const float MinTileHeight = 40f; // some height, so a slim accent bar above the message doesn't count as the tile
        private const float HeadingOverlap = 4f; // a tile may start this much above the heading's bottom edge
        private const int SteadyLooks = 4; // this many reads with the same sessions means the page is done; keep reading until then

        /// <summary>
        /// The entry button while it is placed; CheckButton builds a new one once this is off a
        /// panel or hidden.
        /// </summary>
        private static VisualElement button;
        /// <summary>
        /// The badge and its label are replaced along with each new button; SetAlerts does nothing
        /// while the badge isn't on a panel.
        /// </summary>
        private static VisualElement alertBadge;
        private static Label alertCount;
        /// <summary>
        /// The card, plus the tile and the page box it was placed for; CheckMessage clears all
        /// three together once the tile stops showing.
        /// </summary>
        private static VisualElement messageCard;
        private static VisualElement messageTile;
        private static VisualElement messageBlock;
        /// <summary>
        /// Null until ReadForCard's callback delivers facts for the current card; FillCard is only
        /// called once this is set.
        /// </summary>
        private static PlanWindow.CardFacts cardFacts;
        private static int cardSessions; // the sessions on the week's page the card's facts were read for
        /// <summary>
        /// Counts consecutive reads with an unchanged, nonzero session count; at SteadyLooks,
        /// ReadCardWeeks stops reading.
        /// </summary>
        private static int cardSteadyLooks;
        /// <summary>
        /// Set by NewCard from the tile's height, and reused by every later drawing step for the
        /// same card.
        /// </summary>
        private static float cardScale;
        /// <summary>
        /// The Time.unscaledTime before which Tick skips reading the screen.
        /// </summary>
        private static float nextLook;
        /// <summary>
        /// True while a pulse ring sits on the button, so Pulse never stacks a second one; the last
        /// round's end action clears it.
        /// </summary>
        private static bool pulsing;

        // The padlock over each entry element: the calendar button and the message card.
        private static FMTalvoRio.Cadeado.CadeadoDosBotoes calendarPadlock;
        private static FMTalvoRio.Cadeado.CadeadoDosBotoes messagePadlock;
        /// <summary>
        /// Names of the elements the padlocks add to pages; Remove deletes every element with these
        /// names, wherever it sits.
        /// </summary>
        private static readonly string[] PadlockElementNames =
        {
            "talvorio-cadeado-contornos",
            "talvorio-cadeado",
            "talvorio-cadeado-dica",
        };

        // The days' backs in the chart.
        private static readonly Color MatchDayBack = Ui.Hex("#1b4a3f");
        private static readonly Color PlainDayBack = Ui.Hex("#262a33");

        // The padlock's texts are only re-translated every couple of seconds.
        private static FMTalvoRio.Cadeado.CadeadoDosBotoes.Textos padlockHint;
        private static float nextPadlockLanguage;

        /// <summary>
        /// Steps the padlocks on every call, even while the screen isn't being read, then reads the
        /// screen at most once per interval. Each half has its own catch, so a throw in one never
        /// skips the other or escapes to the caller.
        /// </summary>
        public static void Tick()
        {
            try
            {
                StepPadlock(ref calendarPadlock, "calendario", "botao", button);
                StepPadlock(ref messagePadlock, "mensagem", "cartao", messageCard);
            }
            catch (Exception ex) // the padlock's a guest: never let a mistake in it stop the rest
            {
                TrainingAssistantPlugin.Logger.LogWarning($"[Training] padlock: {ex.GetType().Name}: {ex.Message}");
            }

            // Nothing is read while ScreenWatch isn't looking, while the planner window is open,
            // or before the interval has run out.
            if (!ScreenWatch.Looking || PlanWindow.IsOpen || Time.unscaledTime < nextLook)
            {
                return;
            }

            // Example: 0.5 s into a look, the next read is due 0.12 s later; 2 s in, it is due 0.5
            // s later.
            nextLook = Time.unscaledTime + (ScreenWatch.LookingFor < FastFor ? LookFast : LookSlow);
            try
            {
                // The button check runs first. A throw in it skips the card check for this round,
                // and both are tried again on the next interval.
                CheckButton();
                CheckMessage();
            }
            catch (Exception ex) // the page's contents moved while reading: just read again later
            {
                TrainingAssistantPlugin.Logger.LogWarning($"[Training] screens: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Drives one padlock for one entry element. The padlock is hidden when the element is off
        /// a panel, not shown, or covered while Destrancado isn't set. Otherwise it is created on
        /// first need and stepped with the element under the given set and item names.
        /// </summary>
        private static void StepPadlock(ref FMTalvoRio.Cadeado.CadeadoDosBotoes padlock, string set, string item, VisualElement piece)
        {
            // This reads as A || B || (C && D): once Destrancado is set, the on-top check is
            // skipped, so a covered element keeps its padlock.
            if (piece?.panel == null || !GameUi.IsShown(piece) || !(padlock?.Destrancado ?? false) && !GameUi.IsOnTop(piece))
            {
                padlock?.Esconder();
                return;
            }

            // Created lazily, with a path under the BepInEx config folder and a callback that
            // writes its messages to the plugin's log; Remove drops it, so a new one is made
            // later.
            padlock ??= new FMTalvoRio.Cadeado.CadeadoDosBotoes(
                System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "TrainingAssistant.FM27.posicoes.txt"),
                message => TrainingAssistantPlugin.Logger.LogInfo("[Training] " + message));

            // Re-read the game's language at most every two seconds.
            if (Time.unscaledTime >= nextPadlockLanguage)
            {
                nextPadlockLanguage = Time.unscaledTime + 2f;
                string language = null;
                try
                {
                    language = SI.Translation.TranslationManager.CurrentLanguage;
                }
                catch
                {
                    // the game's language is unreadable: hint in English
                }
                // The language read, or null when reading it threw, goes to DoIdioma either way.
                padlockHint = FMTalvoRio.Cadeado.CadeadoDosBotoes.DoIdioma(language);
            }

            // Falls back to Textos.Ingles while no hint has been read yet.
            padlock.Dica = padlockHint ?? FMTalvoRio.Cadeado.CadeadoDosBotoes.Textos.Ingles;
            // The element is passed as a one-item list, paired with the item name.
            padlock.Passo(set, FMTalvoRio.Cadeado.CadeadoDosBotoes.SkinCarregada, new System.Collections.Generic.List<(string, VisualElement)> { (item, piece) }, null);
        }

        // The entry button beside the month selector, added once per page.
        private static void CheckButton()
        {
            // Nothing to do while the previous button is still attached and shown; otherwise a
            // fresh one replaces it below.
            if (button?.panel != null && GameUi.IsShown(button))
            {
                return;
            }

            // Any Calendar month page, whichever tab it's opened on.
            var monthDropdown = CalendarScreen.Dropdown();
            if (monthDropdown == null || !GameUi.IsShown(monthDropdown))
            {
                return;
            }

            // The button joins the month selector's row, but only on a page that holds the marker
            // a few levels up.
            var hostFrame = monthDropdown;
            // Climbs up to eight parents, stopping early at the root, so the marker is searched
            // for in a frame well above the month row; with fewer than eight ancestors, the root
            // is searched.
            for (int climb = 0; hostFrame != null && climb < 8 && hostFrame.hierarchy.parent != null; climb++)
            {
                hostFrame = hostFrame.hierarchy.parent;
            }
            // Without the marker, this is a month selector on some other page, and no button is
            // placed.
            if (hostFrame == null || hostFrame.Q(TrainingCalendarMarker) == null)
            {
                return;
            }

            // The month selector's direct parent hosts the button, so the button sits in the same
            // row.
            var host = monthDropdown.hierarchy.parent;
            if (host == null)
            {
                return;
            }

            // Each step below is timed with Stopwatch timestamps and reported to DevTools.Note
            // under its own label.
            var mark = System.Diagnostics.Stopwatch.GetTimestamp();
            // Any earlier button is detached first, so only one is ever in the tree.
            button?.RemoveFromHierarchy();
            button = EntryButton();
            host.hierarchy.Add(button);
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] button placed in {GameUi.Describe(host)}");
            DevTools.Note("button: placed", mark);

            mark = System.Diagnostics.Stopwatch.GetTimestamp();
            Ui.ReadSkin(monthDropdown);
            DevTools.Note("button: skin", mark);

            mark = System.Diagnostics.Stopwatch.GetTimestamp();
            // Once the button is placed, pending weeks are applied and a read-ahead is forced;
            // then the button pulses once.
            PlanWindow.ApplyDueWeeks();
            DevTools.Note("button: due weeks", mark);
            mark = System.Diagnostics.Stopwatch.GetTimestamp();
            PlanWindow.ReadAhead(waitForQuiet: false);
            DevTools.Note("button: read ahead", mark);
            mark = System.Diagnostics.Stopwatch.GetTimestamp();
            Pulse();
            DevTools.Note("button: pulse", mark);
        }

        // The button: gold, with an icon before its name and an alert badge after it.
        private static VisualElement EntryButton()
        {
            // Declared before it is assigned, so the click handler can capture the very button it
            // belongs to and pass it to OpenPlan.
            VisualElement entry = null;
            entry = Ui.GoldButton("Training Assistant", () =>
            {
                // Clicks do nothing while the calendar padlock is Destrancado.
                if (calendarPadlock?.Destrancado ?? false)
                {
                    return;
                }
                PlanWindow.OpenPlan(entry);
            });
            entry.name = ButtonName;
            entry.style.marginLeft = 8;
            entry.tooltip = Texts.Of("ButtonTooltip");
            Ui.Pad(entry, 0f, 12f, 0f, 10f);

            // The icon before the name.
            entry.Insert(1, Ui.Margin(Ui.Icon("game-concepts-in-possession_small", 15f), right: 7f));

            // The alert badge — hidden until there are alerts.
            alertBadge = Ui.Row(height: 18f);
            alertBadge.style.minWidth = 18;
            alertBadge.style.justifyContent = Justify.Center;
            alertBadge.style.marginLeft = 8;
            Ui.Pad(alertBadge, 0f, 4f, 0f, 4f);
            alertBadge.style.backgroundColor = Ui.Alert;
            Ui.Round(alertBadge, 9f);
            alertBadge.style.display = DisplayStyle.None;
            alertCount = Ui.Text("", 11f, Ui.White, bold: true);
            alertBadge.Add(alertCount);
            entry.Add(alertBadge);
            return entry;
        }

        // The badge shows how many alerts there are, and any alert pulses the button.
        public static void SetAlerts(int count)
        {
            // Alerts set before a button exists, or after it has gone, are dropped; each new
            // button starts with its badge hidden.
            if (alertBadge?.panel == null)
            {
                return;
            }
            // A zero or negative count hides the badge; the label text is set either way.
            alertBadge.style.display = count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            alertCount.text = count.ToString();
            button.tooltip = count > 0 ? Texts.Of("ButtonAlert") : Texts.Of("ButtonTooltip");
            if (count > 0)
            {
                // Pulse ignores this call while a ring is already running.
                Pulse();
            }
        }

        // A ring over the button that grows and fades, three times, then is dropped; at most one at a time.
        private static void Pulse()
        {
            // This is also the guard against overlapping rings: while pulsing is set, later calls
            // return at once.
            if (button?.panel == null || pulsing)
            {
                return;
            }
            pulsing = true;

            var ring = Ui.Fill(Ui.Box());
            Ui.Border(ring, Ui.GoldLight, 2f);
            Ui.Round(ring, 5f);
            button.Add(ring);
            for (int round = 0; round < 3; round++)
            {
                var lastRound = round == 2;
                // The three rounds are queued together with start values of 0.3, 2.1 and 3.9 and a
                // span of 1.3, so they never overlap. Only the last round carries the end action
                // that drops the ring and clears pulsing.
                Ui.Animate(ring, SkinReadSeconds + round * 1.8f, 1.3f, (e, t) =>
                {
                    var size = e.layout;
                    // Scaling by 1 + 18t/size grows the ring by 18t pixels on each axis, whatever
                    // the button's size: a 120-wide button reaches an x scale of 1.15 at t = 1.
                    // Math.Max keeps a zero-sized layout from dividing by zero.
                    e.style.scale = new Scale(new Vector2(1f + 18f * t / Math.Max(1f, size.width), 1f + 18f * t / Math.Max(1f, size.height)));
                    // Opacity starts at 0.6 and falls to 0 at t = 1; before a round starts (t ≤
                    // 0), the ring is invisible.
                    e.style.opacity = t <= 0f ? 0f : CardLineTint * (1f - t);
                }, lastRound ? () =>
                {
                    ring.RemoveFromHierarchy();
                    pulsing = false;
                } : null);
            }
        }

        /// <summary>
        /// Takes everything this class placed off the screen and forgets it. The padlocks are
        /// hidden and dropped, their named elements are deleted from every page, and the button and
        /// card are detached, so the next Tick builds them anew.
        /// </summary>
        public static void Remove()
        {
            calendarPadlock?.Esconder();
            messagePadlock?.Esconder();
            messagePadlock = null;
            calendarPadlock = null;
            foreach (var name in PadlockElementNames)
            {
                foreach (var stray in GameUi.Named(name)) // the attached copies live on the pages they were placed over
                {
                    stray.RemoveFromHierarchy();
                }
            }
            button?.RemoveFromHierarchy();
            messageCard?.RemoveFromHierarchy();
            alertBadge = null;
            messageBlock = null;
            messageTile = null;
            messageCard = null;
            button = null;
        }

        // The card beside a week's message: found from the week's preview title, added to the
        // grid that holds the attachments heading, after the grid's right-most message tile, and
        // kept beside it (see FollowTile).
        private static void CheckMessage()
        {
            // The card is dropped once its tile is no longer shown, so the search below starts
            // over.
            if (messageCard != null && !GameUi.IsShown(messageTile))
            {
                messageCard.RemoveFromHierarchy(); // the week's message left the grid
                messageBlock = null;
                messageTile = null;
                messageCard = null;
            }

            // A card that is still shown and on top only needs its sessions read again.
            if (messageCard?.panel != null && GameUi.IsShown(messageCard) && GameUi.IsOnTop(messageCard))
            {
                ReadCardWeeks();
                return;
            }

            var preview = GameUi.FindOnTop(WeekPreviewTitle);
            if (preview == null)
            {
                return;
            }
            // The title's grandparent is kept as the week's page box; ReadCardWeeks searches it
            // for the Weeks panel.
            var pageBox = preview.hierarchy.parent?.hierarchy.parent; // the week preview's own page box
            var grid = preview.hierarchy.parent;
            VisualElement heading = null;
            // Walks up from the title's parent until an ancestor holds the attachments heading;
            // that ancestor becomes the grid the card is added to.
            while (grid != null && heading == null)
            {
                heading = grid.Q(AttachmentsHeading); // the grid's heading its message tiles hang off
                if (heading == null)
                {
                    grid = grid.hierarchy.parent;
                }
            }
            if (grid == null || heading == null || pageBox == null)
            {
                return;
            }
            // A card already in this grid, shown again after being covered, is kept as it is.
            if (messageCard?.panel != null && messageCard.hierarchy.parent == grid)
            {
                ReadCardWeeks(); // already placed here
                return;
            }

            // The grid's right-most message tile below the heading.
            var sibling = LastTile(grid, heading);
            if (sibling == null)
            {
                return;
            }

            // A new card resets the read state: cardSessions of -1 marks the next read as the
            // first one, so it is passed on as a guess.
            messageCard?.RemoveFromHierarchy(); // the grid changed; re-add under the right one
            messageTile = sibling;
            messageBlock = pageBox;
            // Facts read for an earlier card are cleared, so the delayed paint doesn't draw them
            // on this one.
            cardFacts = null;
            cardSessions = -1;
            cardSteadyLooks = 0;
            messageCard = NewCard(sibling);
            messageCard.style.position = Position.Absolute; // placed over the grid beside the tile, whatever the parent's own layout flow
            grid.hierarchy.Add(messageCard);
            // The position is set now and kept in step whenever the tile's geometry changes.
            FollowTile(messageCard, sibling);
            Ui.ReadSkin(grid);
            var painted = messageCard;
            // After SkinReadSeconds the game's classes are in place, so the card is painted again
            // from the tile's resolved back.
            GameData.After(SkinReadSeconds, () =>
            {
                if (painted != messageCard || painted.panel == null)
                {
                    return; // the card was taken or replaced in the meantime
                }
                PaintCard(painted, sibling);
                if (cardFacts != null)
                {
                    FillCard(); // the facts already read, again over the skin just placed
                }
            });
            // The first session read starts at once, before the delayed paint runs.
            ReadCardWeeks();
            PlanWindow.ApplyDueWeeks();
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] card placed in {GameUi.Describe(grid)} after {GameUi.Describe(sibling)}");
        }

        // The week's sessions, out of what's on screen right now: a new count reads the card's
        // facts again, and the same count on enough reads running means the page is settled.
        private static void ReadCardWeeks()
        {
            // Compares the page's session count with the last one. A change resets the steady
            // count and asks PlanWindow for fresh facts; no change counts towards settling.
            // Example: counts of 3, 3, 3, 3, 3 trigger one read (3 differs from -1) and settle on
            // the fifth; nothing more is read until a new card is placed.
            if (cardSteadyLooks >= SteadyLooks)
            {
                return; // settled
            }

            var texts = OnScreenTexts(messageBlock.Q(Weeks));
            var sessions = ScreenWeek.SessionNames(texts, Texts.SlotLabels()).Count;
            if (sessions == cardSessions)
            {
                // A page that keeps showing zero sessions never settles, so it is read on every
                // interval.
                if (sessions > 0)
                {
                    cardSteadyLooks++;
                }
                return;
            }
            cardSteadyLooks = 0;
            var guess = cardSessions < 0; // the first reading: what's on screen may still be incomplete
            cardSessions = sessions;
            // The card is captured so that facts arriving after it was replaced or removed are
            // ignored.
            var card = messageCard;
            PlanWindow.ReadForCard(texts, guess, facts =>
            {
                if (facts == null || card != messageCard || card.panel == null)
                {
                    return;
                }
                cardFacts = facts;
                // Drawn at once; the delayed paint draws the facts again if it runs later.
                FillCard();
            });
            TrainingAssistantPlugin.Logger.LogInfo($"[Training] card: {sessions} sessions read on screen");
        }

        // The card kept at the tile's right, its top and height against it, while the card is
        // on a panel; once it's off, the listener takes itself off the tile.
        private static void FollowTile(VisualElement card, VisualElement tile)
        {
            // Copies the tile's layout rectangle: the card's left edge goes at the tile's right
            // edge, with the same top and height. The card's own left margin then adds the scaled
            // gap.
            void Follow()
            {
                if (card.panel == null)
                {
                    return;
                }
                var at = tile.layout;
                card.style.left = at.xMax;
                card.style.top = at.y;
                card.style.height = at.height;
            }
            Follow();
            EventCallback<GeometryChangedEvent> listener = null;
            // The handler is converted with DelegateSupport so it can be registered on the game's
            // element. It is stored in the variable first, so it can later unregister itself.
            listener = DelegateSupport.ConvertDelegate<EventCallback<GeometryChangedEvent>>((Action<GeometryChangedEvent>)(_ =>
            {
                if (card.panel != null)
                {
                    Follow();
                    return;
                }
                // The card's gone: take the listener off the tile.
                tile.UnregisterCallback(listener);
            }));
            // Any change in the tile's geometry moves the card with it.
            tile.RegisterCallback(listener);
        }

        // The grid's right-most message tile below its heading: not the card itself, nor one that
        // is too slim to be a tile (an accent bar above the message).
        private static VisualElement LastTile(VisualElement grid, VisualElement heading)
        {
            // Example: with the heading's bottom at y 300, a child starting at y 297 and 120 high
            // qualifies, while a 6-high bar or one starting at y 290 doesn't. Of the children
            // left, the one reaching furthest right wins.
            var below = heading.worldBound.yMax;
            return GameUi.Children(grid)
                .Where(e => e.name != CardName
                    && e.worldBound.height > MinTileHeight
                    && e.worldBound.yMin >= below - HeadingOverlap)
                .OrderByDescending(e => e.worldBound.xMax)
                .FirstOrDefault();
        }

        // A shown subtree's visible text bits, in order.
        private static System.Collections.Generic.List<string> OnScreenTexts(VisualElement root)
        {
            var texts = new System.Collections.Generic.List<string>();

            // Walks depth-first, taking a parent's text before its children's, so the list follows
            // the tree's order.
            void Walk(VisualElement element)
            {
                var text = GameUi.TextOf(element);
                if (!string.IsNullOrEmpty(text))
                {
                    texts.Add(text);
                }
                foreach (var child in GameUi.Children(element))
                {
                    Walk(child);
                }
            }

            if (root != null)
            {
                Walk(root);
            }
            return texts;
        }

        // The card: the tile's height, the mock's width and padding scaled by the tile's height
        // against the mock's, the tile's back tinted gold, a heading and a blank week strip
        // until the facts are read.
        private static VisualElement NewCard(VisualElement sibling)
        {
            var tileHeight = sibling.layout.height;
            // Example: a 91-high tile gives a scale of 0.5, so the card is 232 wide with a 10 gap,
            // 6 by 7 padding, and strip margins of 3.5 and 12.5.
            cardScale = tileHeight / MockCardHeight;

            // PickingMode.Position lets the card receive the pointer for its click and hover
            // handlers.
            var card = new VisualElement
            {
                name = CardName,
                pickingMode = PickingMode.Position,
            };
            card.style.flexDirection = FlexDirection.Column;
            card.style.flexShrink = 0;
            // Overflow is hidden, so contents taller than the tile's height are cut off rather
            // than spilling out.
            card.style.overflow = Overflow.Hidden;
            card.style.width = MockCardWidth * cardScale;
            card.style.height = tileHeight;
            card.style.marginLeft = MockGap * cardScale;
            Ui.Pad(card, 12 * cardScale, 14 * cardScale, 12 * cardScale, 14 * cardScale); // the mock's padding

            // The tile's own surface classes, when it has any; the game's usual tile classes otherwise.
            Ui.Classes(card, GameUi.Classes(sibling).Where(c => c.StartsWith("layout-tile", StringComparison.Ordinal) || c.StartsWith("surfaces", StringComparison.Ordinal)).ToArray());
            // Only classes starting with layout-tile or surfaces are copied; if none match, two
            // fixed game classes stand in.
            if (GameUi.Classes(card).Count == 0)
            {
                Ui.Classes(card, "layout-tile-interaction-button-background", "surfaces-card-tile-border");
            }
            try
            {
                // The same font as the tile.
                card.style.unityFontDefinition = sibling.resolvedStyle.unityFontDefinition;
            }
            catch
            {
                // the tile's font is unreadable: keep the default
            }
            // Painted now from whatever back the tile shows, and again after SkinReadSeconds in
            // CheckMessage.
            PaintCard(card, sibling);
            card.Add(CardHead());

            var strip = Ui.Grow(Ui.Row(), 1f);
            strip.style.alignItems = Align.Stretch;
            strip.style.marginTop = 7 * cardScale;
            strip.style.marginBottom = 25 * cardScale;
            for (int day = 0; day < DaysInWeek; day++) // a blank strip until the facts read
            {
                strip.Add(DayFrame(day, null, cardScale, out _));
            }
            card.Add(strip);

            // Clicks open the week while the message padlock isn't Destrancado. They pass the week
            // read (null before facts arrive) and a flag that is set only when the facts differ
            // and the week isn't HumanControlled.
            Ui.OnClick(card, () =>
            {
                if (!(messagePadlock?.Destrancado ?? false))
                {
                    PlanWindow.OpenWeek(card, cardFacts?.Week, cardFacts is { Differs: true, HumanControlled: false });
                }
            });
            Ui.OnHover(card, inside =>
            {
                // The back is resolved again from the current tile on each hover, so later skin
                // changes are picked up.
                var tileBack = TileBack(messageTile);
                card.style.backgroundColor = Color.Lerp(tileBack, Ui.Gold, inside ? CardHoverTint : CardTint);
            });
            return card;
        }

        // The tile's back — the sibling's when it's there; Ui.PanelBack otherwise.
        private static Color TileBack(VisualElement tile) =>
            tile?.resolvedStyle.backgroundColor is { a: >= 0.5f } back ? back : Ui.PanelBack;

        // The tile's back tinted slightly gold, with one gold line around, so the card reads as
        // another tile on the page.
        private static void PaintCard(VisualElement card, VisualElement tile)
        {
            // Example: a line weight of 0.6 makes the border mostly gold, while the 0.08 fill
            // stays close to the tile's own back.
            var back = TileBack(tile);
            card.style.backgroundColor = Color.Lerp(back, Ui.Gold, CardTint);
            Ui.Border(card, Color.Lerp(back, Ui.Gold, CardLineTint), 1f);
        }

        /// <summary>
        /// Always shows the title. A date range is added only when given, pushed to the row's right
        /// by an auto left margin and scaled by cardScale.
        /// </summary>
        private static VisualElement CardHead(string dates = null)
        {
            var head = Ui.Row();
            head.style.flexShrink = 0;
            head.Add(Ui.Heading(Texts.Of("CardTitle")));
            if (dates != null)
            {
                var range = Ui.Text(dates, 13f * cardScale, Ui.Hex("#a7aab2"));
                range.style.marginLeft = StyleKeyword.Auto;
                head.Add(range);
            }
            return head;
        }

        /// <summary>
        /// Reads cardScale, so it only sizes correctly once NewCard has set that.
        /// </summary>
        private static VisualElement CardLink(string text)
        {
            var link = Ui.Semi(text + " ›", 14.5f * cardScale, Ui.GoldLight);
            link.style.flexShrink = 0;
            link.style.marginLeft = StyleKeyword.Auto; // at the row's right
            return link;
        }

        /// <summary>
        /// Rebuilds the card from cardFacts, at the scale the card was created with. A week that
        /// isn't Ready gets the title, a no-plan message and a build link. A ready week gets the
        /// dated heading, the day chart and the summary line. Every caller checks that cardFacts
        /// isn't null first.
        /// </summary>
        private static void FillCard()
        {
            var card = messageCard;
            var facts = cardFacts;
            var scale = cardScale;
            card.Clear();
            if (!facts.Ready)
            {
                card.Add(CardHead());
                card.Add(Ui.Margin(Ui.Semi(Texts.Of("CardNoPlan"), 21f * scale, Ui.White), top: 9f * scale));
                card.Add(Ui.Margin(Ui.Paragraph(Texts.Of("CardNoPlanText"), 14f * scale, Ui.Hex("#b9bcc4")), top: 4f * scale));
                var offer = Ui.Row();
                offer.style.marginTop = StyleKeyword.Auto; // at the card's bottom
                offer.Add(CardLink(Texts.Of("CardBuild")));
                card.Add(offer);
                return;
            }

            card.Add(CardHead(WeekView.WeekSpan(facts.Week)));
            var line = Ui.Row(height: 19f * scale);
            line.style.flexShrink = 0; // the chart above takes the room that's left
            line.style.marginTop = 6f * scale;
            line.style.overflow = Overflow.Hidden;

            // The chart is added before the line, but receives the line so its hover handlers can
            // refill it.
            card.Add(DayChart(facts, line, scale));
            card.Add(line);
            // Filled after being added, with the week summary that the line returns to whenever no
            // day is hovered.
            FillLine(line, facts, scale);
        }

        /// <summary>
        /// Measures a single day by wrapping it as a one-day week, so the chart's bars follow the
        /// same rule as the week totals.
        /// </summary>
        private static int ConditionOf(int[] day) => WeekRules.Measure(new[] { day }).Condition;

        // One weekday of the chart: a rounded frame that takes its equal share of the week's room,
        // holding the day's name and, on a match day, the venue's chip, and the zero line the
        // bars sit on; returns the bars' element.
        private static VisualElement DayFrame(int day, GameMatch game, float scale, out VisualElement bars)
        {
            // A flexBasis of 0, grow of 1 and minWidth of 0 give every day the same width,
            // whatever its contents.
            var frame = Ui.Grow(Ui.Column(), 1f);
            frame.style.flexBasis = 0;
            frame.style.minWidth = 0;
            // Only days after the first get a left gap, so seven frames have six gaps.
            if (day > 0)
            {
                frame.style.marginLeft = 3 * scale;
            }
            frame.style.backgroundColor = game != null ? MatchDayBack : PlainDayBack; // green on a match day
            Ui.Round(frame, 3f * scale);
            var dayRow = Ui.Row(height: 17f * scale);
            dayRow.style.flexShrink = 0; // the bars share what's left
            dayRow.style.justifyContent = Justify.Center;
            dayRow.Add(Ui.Text(Texts.Of($"Day{day}"), 12f * scale, Ui.Hex("#d9dbe0")));
            // There is no chip without a game, or when the game's venue is empty.
            if (!string.IsNullOrEmpty(game?.Venue))
            {
                var glyph = Ui.Row();
                glyph.style.marginLeft = 3 * scale;
                Ui.Pad(glyph, 0f, 3f * scale, 0f, 3f * scale);
                Ui.Round(glyph, 2f);
                glyph.style.backgroundColor = Ui.Hex("#0f2f28"); // the venue chip's backdrop
                glyph.Add(Ui.Text(game.Venue, 10.5f * scale, Ui.Hex("#9fe0c8")));
                dayRow.Add(glyph);
            }
            frame.Add(dayRow);
            // The bars' box grows into the room under the day row; the axis sits at its vertical
            // middle, and bars are placed from there.
            bars = Ui.Grow(Ui.Box(), 1f);
            // The zero line the bars sit against.
            var axis = Ui.Box(height: 1f, back: Ui.Hex("#565a64"));
            axis.style.position = Position.Absolute;
            axis.style.left = 4 * scale;
            axis.style.right = 4 * scale;
            axis.style.top = Length.Percent(50f);
            bars.Add(axis);
            frame.Add(bars);
            return frame;
        }

        // The week's condition per day as bars up and down a zero line: what the game shows,
        // and next to it the plan's when the two differ; days free against the match are framed red.
        private static VisualElement DayChart(PlanWindow.CardFacts facts, VisualElement line, float scale)
        {
            // Uses the game's days when shown, the plan's otherwise; the chart gets one frame per
            // day of this array.
            var inGame = facts.Shown ?? facts.Plan;
            // Free days are only marked when plan and game differ; otherwise this is an all-false
            // array of the same length.
            var freeDays = facts.Differs ? WeekRules.DaysOffTheMatch(inGame) : new bool[inGame.Length];
            // widest is the largest absolute day condition over the shown days and, when they
            // differ, over the plan's days too. It is at least 1, so the tallest bar is always 36
            // × scale.
            float widest = Math.Max(1, Enumerable.Range(0, inGame.Length)
                .Max(d => Math.Max(Math.Abs(ConditionOf(inGame[d])), facts.Differs ? Math.Abs(ConditionOf(facts.Plan[d])) : 0)));
            var chart = Ui.Grow(Ui.Row(), 1f);
            chart.style.alignItems = Align.Stretch;
            chart.style.marginTop = 7 * scale;
            chart.style.minHeight = 0;
            for (int d = 0; d < inGame.Length; d++)
            {
                // A copy of the loop index for the hover handler, so each day refills the line
                // with its own index.
                var index = d;
                var matchDay = facts.Games.TryGetValue(d, out var match);
                var back = matchDay ? MatchDayBack : PlainDayBack;
                var lit = matchDay ? Ui.Hex("#215647") : Ui.Hex("#30343f"); // the day's paint on hover
                var day = DayFrame(d, matchDay ? match : null, scale, out var bars);
                if (freeDays[d])
                {
                    Ui.Border(day, Ui.Hex("#ff6b6b"), 1f); // a free day, framed red
                }
                void Bar(int value, Color color, float from)
                {
                    // Example: with widest at 12, a -6 day is 18 high before scaling and hangs
                    // down. A zero day is a 1-high sliver, and any other day is at least 3.
                    var bar = Ui.Box(width: 12f * scale, height: Math.Max(value == 0 ? 1f : 3f, Math.Abs(value) / widest * 36f) * scale, back: color);
                    bar.style.position = Position.Absolute;
                    bar.style.left = Length.Percent(50f);
                    // Two 12-wide bars start at -13 and +1 from the middle, leaving a 2 gap
                    // between them; a single bar starts at -6, so it is centred.
                    bar.style.marginLeft = from * scale; // from the middle, shifted by this much
                    if (value < 0)
                    {
                        bar.style.top = Length.Percent(50f); // hanging down off zero
                    }
                    else
                    {
                        bar.style.bottom = Length.Percent(50f); // standing up off zero
                    }
                    Ui.Round(bar, 1.5f);
                    bars.Add(bar);
                }
                if (facts.Differs)
                {
                    Bar(ConditionOf(inGame[d]), Ui.Hex("#858994"), from: -13f); // what the game shows, on the left
                    Bar(ConditionOf(facts.Plan[d]), Ui.Lime, from: 1f); // the plan's, on the right
                }
                else
                {
                    Bar(ConditionOf(inGame[d]), Ui.Hex("#858994"), from: -6f); // one, centred
                }
                // A hover replaces the line below with the day's own line.
                Ui.OnHover(day, inside =>
                {
                    day.style.backgroundColor = inside ? lit : back;
                    if (inside)
                    {
                        FillDayLine(line, facts, index, scale);
                    }
                    else
                    {
                        FillLine(line, facts, scale);
                    }
                });
                chart.Add(day);
            }
            return chart;
        }

        // The line under the chart: the week's condition, and the plan's when it differs, then
        // the link to the plan.
        private static void FillLine(VisualElement line, PlanWindow.CardFacts facts, float scale)
        {
            line.Clear();
            // The whole week's condition as shown (or as planned, when nothing is shown); the
            // plan's value follows after an arrow only when the two differ.
            var conditionNow = WeekRules.Measure(facts.Shown ?? facts.Plan).Condition;
            line.Add(Ui.Text("♥", 16f * scale, Ui.Hex("#ff5a5f")));
            line.Add(Ui.Margin(Ui.Text(Texts.Of("ImpactCondition"), 14.5f * scale, Ui.Hex("#d9dbe0")), left: 6f * scale));
            Value(conditionNow, Ui.Hex("#858994"), square: true); // the same grey as the chart's bar
            if (facts.Differs)
            {
                line.Add(Ui.Margin(Ui.Text("→", 14.5f * scale, Ui.Hex("#a7aab2")), left: 6f * scale));
                Value(WeekRules.Measure(facts.Plan).Condition, Ui.Lime, square: true);
            }

            // The link reads CardSeePlan when nothing differs; otherwise CardRedo for a
            // HumanControlled week, and CardCompare in every other case.
            line.Add(CardLink(Texts.Of(!facts.Differs ? "CardSeePlan" : facts.HumanControlled ? "CardRedo" : "CardCompare")));

            // The week's condition, signed; a negative one in red. The coloured square ties it
            // to its bar in the chart.
            void Value(int value, Color color, bool square = false)
            {
                if (square)
                {
                    var dot = Ui.Box(9f * scale, 9f * scale, color);
                    Ui.Round(dot, 1.5f);
                    line.Add(Ui.Margin(dot, left: 6f * scale));
                }
                // A negative value turns red unless its colour is lime, so the plan's figure
                // always keeps its lime colour.
                line.Add(Ui.Margin(Ui.Semi(WeekView.Signed(value), 14.5f * scale, value < 0 && color != Ui.Lime ? Ui.Hex("#ff6b6b") : color), left: 5f * scale));
            }

        }

        // One day's line under the chart while it's hovered: the day and date (and the opponent
        // on a match day), then its sessions — the plan's when they differ from what's shown.
        private static void FillDayLine(VisualElement line, PlanWindow.CardFacts facts, int d, float scale)
        {
            // Shows the plan's sessions only when this particular day differs, so a differing week
            // with an unchanged day lists that day's sessions as they are shown.
            line.Clear();
            var shown = (facts.Shown ?? facts.Plan)[d];
            var differs = facts.Differs && !shown.SequenceEqual(facts.Plan[d]);
            var matchDay = facts.Games.TryGetValue(d, out var match);
            // Ids 300, 402 and 500 are left out of the list. With nothing left, the line reads
            // CardMatchDay on a match day and Session(300)'s name otherwise.
            var names = (differs ? facts.Plan[d] : shown).Where(id => id != 300 && id != 402 && id != 500).Select(Texts.Session).ToList();
            var dayWork = names.Count > 0 ? string.Join(", ", names) : matchDay ? Texts.Of("CardMatchDay") : Texts.Session(300);
            // The date is the week's start plus d days, so d = 2 shows the day of the month two
            // days after the start. The opponent is given by ShortName when present, and by
            // Opponent otherwise.
            var dayTitle = $"{Texts.Of($"Day{d}")} {facts.Week.AddDays(d).Day}"
                + (matchDay ? ", " + (string.IsNullOrEmpty(match.ShortName) ? match.Opponent : match.ShortName) : "");
            // The title never shrinks; the sessions after it are cut to fit the line's width.
            var dayTitleLabel = Ui.Semi(dayTitle, 13f * scale, Ui.White);
            dayTitleLabel.style.flexShrink = 0;
            line.Add(dayTitleLabel);
            line.Add(Ui.Margin(Ui.Cut(Ui.Text(differs ? Texts.Of("CardBecomes", dayWork) : dayWork, 13f * scale, Ui.Hex("#d9dbe0"))), left: 6f * scale));
        }
    }
}
