/*
 * Supplies round player avatars, cached per person and size. Each new frame starts with a drawn
 * silhouette. If the game's picture template is found and a reference is given, a staggered start
 * holds the reference under named data paths, puts the template inside an invisible binding root
 * and binds it once the frame is on a panel. A poll then searches the bound tree for a texture or
 * sprite and copies it into a visible Image, hiding the silhouette. Release unbinds, releases
 * every held path and empties the cache.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace TrainingAssistant;

static class PlayerPhotos
{
    private sealed class Photo
    {
        public VisualElement Frame;

        public VisualElement Figure;

        public BindingRoot Root;

        public Image Shown;

        /// <summary>
        /// Set before the first bind, so the root is bound at most once even when the frame is
        /// attached many times.
        /// </summary>
        public bool Bound;

        /// <summary>
        /// True while a poll is scheduled, so a second attach does not start another poll.
        /// </summary>
        public bool Looking;

        public bool Settled;

        /// <summary>
        /// Instance id of the last picture seen; zero means no picture has been seen yet.
        /// </summary>
        public nint Last;

        /// <summary>
        /// Handles returned by GameData.Hold. The first one is bound, and Release releases all of
        /// them.
        /// </summary>
        public readonly List<ulong> Nodes = [];
    }

    private const string TemplateName = "PersonPicture";

    /// <summary>
    /// At one check per 0.25 s, the cap is about ten seconds.
    /// </summary>
    private const int MaxChecks = 40;

    private const int SteadyChecks = 8;

    private const float CheckEvery = 0.25f;

    /// <summary>
    /// Minimum gap between scheduled starts, so many new photos begin their work over successive
    /// frames instead of all at once.
    /// </summary>
    private const float StartEvery = 0.016f;

    /// <summary>
    /// The reference is also held under each of these names, appended to the photo's path.
    /// </summary>
    private static readonly string[] ParameterNames = ["person", "player", "p", "binding", "object", "staff"];

    private static readonly Dictionary<(long Person, int Size), Photo> photos = [];

    private static VisualTreeAsset template;

    private static bool searched;

    private static bool failedOnce;

    private static float lastStart;

    private static void Learn()
    {
        if (template != null || searched)
        {
            return;
        }
        searched = true;
        try
        {
            foreach (UnityEngine.Object item in Resources.FindObjectsOfTypeAll(Il2CppType.Of<VisualTreeAsset>()))
            {
                if (item.name == TemplateName)
                {
                    template = item.Cast<VisualTreeAsset>();
                    break;
                }
            }
            TrainingAssistantPlugin.Logger.LogInfo("[Training] photos: template " + (template == null ? "not found" : template.name));
        }
        catch (Exception ex)
        {
            FailOnce(ex);
        }
    }

    public static VisualElement For(long person, TypedValue reference, int size)
    {
        // A cached frame is detached from its current parent and returned as it is. Each person
        // and size therefore has one frame, shown in one place at a time.
        if (photos.TryGetValue((person, size), out var cached))
        {
            cached.Frame.RemoveFromHierarchy();
            return cached.Frame;
        }
        Learn();
        VisualElement frame = Ui.Box(size, size, Ui.Hex("#3c3f44"));
        Ui.Round(frame, size / 2f);
        Ui.Border(frame, Ui.Hex("#55585e"));
        frame.style.overflow = Overflow.Hidden;
        Photo photo = new()
        {
            Frame = frame,
            Figure = Figure(size)
        };
        frame.Add(photo.Figure);
        // Cached before the start is scheduled, so the delayed callback can tell whether this
        // photo was replaced or released in the meantime.
        photos[(person, size)] = photo;
        if (template == null || reference == null)
        {
            return frame;
        }
        // Starts are spaced StartEvery apart: three calls made at time 5.0 get delays of 0, 0.016
        // and 0.032 seconds.
        GameData.After((lastStart = Math.Max(Time.unscaledTime, lastStart + StartEvery)) - Time.unscaledTime, delegate
        {
            if (photos.TryGetValue((person, size), out var current) && current == photo)
            {
                Start(photo, frame, person, size, reference);
            }
        });
        return frame;
    }

    private static void Start(Photo photo, VisualElement frame, long person, int size, TypedValue reference)
    {
        try
        {
            // The path is unique per person and size, so two sizes of one person hold separate
            // nodes.
            string path = $"TrainingAssistant.Pic.{person}.{size}";
            photo.Nodes.Add(GameData.Hold(path, reference));
            foreach (string name in ParameterNames)
            {
                photo.Nodes.Add(GameData.Hold(path + "." + name, reference));
            }
            BindingRoot bindingRoot = Ui.Fill(new BindingRoot
            {
                pickingMode = PickingMode.Ignore
            });
            // The template stays invisible. Only the Image added after it, which draws on top,
            // shows the picture.
            bindingRoot.style.opacity = 0f;
            TemplateContainer templateContainer = template.Instantiate();
            templateContainer.pickingMode = PickingMode.Ignore;
            templateContainer.style.width = new Length(100f, LengthUnit.Percent);
            templateContainer.style.height = new Length(100f, LengthUnit.Percent);
            bindingRoot.Add(templateContainer);
            frame.Add(bindingRoot);
            photo.Root = bindingRoot;
            photo.Shown = Ui.Fill(new Image
            {
                pickingMode = PickingMode.Ignore,
                scaleMode = UnityEngine.ScaleMode.ScaleAndCrop
            });
            frame.Add(photo.Shown);
            frame.RegisterCallback<AttachToPanelEvent>(DelegateSupport.ConvertDelegate<EventCallback<AttachToPanelEvent>>((Action<AttachToPanelEvent>)delegate
            {
                BindOnScreen(photo);
            }));
        }
        catch (Exception e)
        {
            FailOnce(e);
        }
        // A frame that is already on a panel gets no attach event, so it is bound here.
        if (frame.panel != null)
        {
            BindOnScreen(photo);
        }
    }

    private static void BindOnScreen(Photo photo)
    {
        try
        {
            if (!photo.Bound)
            {
                photo.Bound = true;
                SI.Bindable.Bindings.Key key = new(photo.Nodes[0]);
                photo.Root.Bind(ref key);
            }
            LookForPicture(photo);
        }
        catch (Exception e)
        {
            FailOnce(e);
        }
    }

    private static void LookForPicture(Photo photo)
    {
        if (photo.Looking || photo.Settled)
        {
            return;
        }
        photo.Looking = true;
        int steady = 0;
        int checks = 0;
        // Each check copies any picture found into the visible Image. steady counts the
        // consecutive checks that saw the same picture.
        void Check()
        {
            try
            {
                var (texture, sprite) = PictureOf(photo.Root);
                if (texture != null)
                {
                    nint id = texture.GetInstanceID();
                    steady = (id == photo.Last) ? (steady + 1) : 0;
                    photo.Last = id;
                    photo.Shown.image = texture;
                    photo.Shown.sprite = null;
                    photo.Figure.style.display = DisplayStyle.None;
                }
                else if (sprite != null)
                {
                    nint id = sprite.GetInstanceID();
                    steady = ((id == photo.Last) ? (steady + 1) : 0);
                    photo.Last = id;
                    photo.Shown.sprite = sprite;
                    photo.Shown.image = null;
                    photo.Figure.style.display = DisplayStyle.None;
                }
                else if (photo.Shown.image == null && photo.Shown.sprite == null)
                {
                    // The silhouette returns only when nothing is found and nothing has been shown
                    // yet. A picture shown earlier is kept if it later vanishes.
                    photo.Figure.style.display = DisplayStyle.Flex;
                }
                checks++;
                // Polling stops after 40 checks, or once the picture has stayed the same for eight
                // more checks. The first check runs at 0.1 s and later ones every 0.25 s, so a
                // picture first seen at check 3 settles at check 11, about 2.6 s after the start.
                if (checks >= MaxChecks || (photo.Last != 0 && steady >= SteadyChecks))
                {
                    // A photo is settled only if some picture was seen, so one that found nothing
                    // polls again on its next attach.
                    photo.Settled = photo.Last != 0;
                    photo.Looking = false;
                }
                else
                {
                    GameData.After(CheckEvery, Check);
                }
            }
            catch (Exception e)
            {
                // Clearing Looking without settling lets the next attach try again.
                photo.Looking = false;
                FailOnce(e);
            }
        }
        GameData.After(0.1f, Check);
    }

    private static (Texture Texture, Sprite Sprite) PictureOf(VisualElement root)
    {
        // The first element with any picture wins. Each element is checked in this order: Image
        // texture, Image sprite, then background texture, render texture and sprite.
        foreach (VisualElement item in GameUi.Descendants(root))
        {
            Image image = item.TryCast<Image>();
            if (image?.image != null)
            {
                return (image.image, null);
            }
            if (image?.sprite != null)
            {
                return (null, image.sprite);
            }
            Background backgroundImage = item.resolvedStyle.backgroundImage;
            if (backgroundImage.texture != null)
            {
                return (backgroundImage.texture, null);
            }
            if (backgroundImage.renderTexture != null)
            {
                return (backgroundImage.renderTexture, null);
            }
            if (backgroundImage.sprite != null)
            {
                return (null, backgroundImage.sprite);
            }
        }
        return (null, null);
    }

    private static VisualElement Figure(float size)
    {
        Color color = Ui.Hex("#8c8f95");
        VisualElement figure = Ui.Fill(Ui.Box(null, null, null));
        // Head and body are sized from the frame. At size 40 the head is 14.4 wide, placed at
        // 12.4, 7.2, and the body is 28 by 20, placed at 5.6, 24. The body's lower part reaches
        // 44, so the frame's hidden overflow clips it.
        VisualElement head = Ui.Box(size * 36f / 100f, size * 36f / 100f, color);
        Ui.Round(head, size * 18f / 100f);
        head.style.position = Position.Absolute;
        head.style.left = size * 31f / 100f;
        head.style.top = size * 18f / 100f;
        figure.Add(head);
        VisualElement body = Ui.Box(size * 70f / 100f, size * 50f / 100f, color);
        Ui.Round(body, size * 30f / 100f);
        body.style.position = Position.Absolute;
        body.style.left = size * 14f / 100f;
        body.style.top = size * 60f / 100f;
        figure.Add(body);
        return figure;
    }

    // How many photos are kept, for the developer's log.
    public static int DevCount() => photos.Count;

    public static void Release()
    {
        foreach (Photo photo in photos.Values)
        {
            try
            {
                if (photo.Bound)
                {
                    // Unbind errors are ignored so that the held nodes are still released.
                    photo.Root?.Unbind(true);
                }
            }
            catch
            {
            }
            foreach (ulong node in photo.Nodes)
            {
                GameData.Release(node);
            }
        }
        // Delayed starts that are still pending then find no cache entry and do nothing.
        photos.Clear();
    }

    private static void FailOnce(Exception e)
    {
        // Only the first failure of the whole session is logged; later ones are silent.
        if (!failedOnce)
        {
            failedOnce = true;
            TrainingAssistantPlugin.Logger.LogWarning("[Training] photos: " + e.GetType().Name + ": " + e.Message);
        }
    }
}
