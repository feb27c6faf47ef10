using FMTalvoRio.Cadeado;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using static FMTalvoRio.Cadeado.CadeadoDosBotoes;

namespace TrainingAssistant.Tests;

// The padlock beside the entry button, driven as the plug-in drives it: Passo once a frame with the
// live buttons, the mouse as the player moves it.
public class CadeadoTests
{
    readonly string folder = Directory.CreateTempSubdirectory("cadeado").FullName;
    readonly VisualElement button = new() { name = "ok" };
    readonly List<(string, VisualElement)> buttons;

    public CadeadoTests()
    {
        var root = new UIDocument().rootVisualElement;
        root.Place(new Rect(0f, 0f, 1920f, 1080f));
        button.Place(new Rect(400f, 200f, 100f, 30f));
        root.Add(button);
        buttons = [("ok", button)];
    }

    // The badge (19 wide) has its top-right corner 10 right of the button and 11 above it: (491, 189).
    static readonly Vector2 Badge = new(500.5f, 198.5f);

    void Frame(CadeadoDosBotoes padlock, Vector2 at, bool pressed)
    {
        Time.NextFrame();
        Mouse.current.position.Set(new Vector2(at.x, Screen.height - at.y));
        Mouse.current.leftButton.Set(pressed);
        padlock.Passo("tatica", "padrao", buttons, null!);
    }

    void Click(CadeadoDosBotoes padlock, Vector2 at)
    {
        Frame(padlock, at, true);
        Frame(padlock, at, false);
    }

    [Fact]
    public void ClickingTheBadgeGoesThroughItsThreeStates()
    {
        var padlock = new CadeadoDosBotoes(Path.Combine(folder, "states.txt"), _ => { });
        for (int i = 0; i < 20; i++)
            Frame(padlock, new Vector2(450f, 215f), false);
        Assert.Equal(Estado.Bloqueado, padlock.Atual);

        Click(padlock, Badge);
        Assert.Equal(Estado.Todos, padlock.Atual);
        Click(padlock, Badge);
        Assert.Equal(Estado.Um, padlock.Atual);
        Click(padlock, Badge);
        Assert.Equal(Estado.Bloqueado, padlock.Atual);
    }

    [Fact]
    public void ADraggedButtonIsSavedAndReadBackAtTheNextStart()
    {
        string file = Path.Combine(folder, "positions.txt");
        var padlock = new CadeadoDosBotoes(file, _ => { });
        for (int i = 0; i < 20; i++)
            Frame(padlock, new Vector2(450f, 215f), false);
        Click(padlock, Badge);
        Assert.Equal(Estado.Todos, padlock.Atual);

        Frame(padlock, new Vector2(450f, 215f), true);
        Frame(padlock, new Vector2(500f, 235f), true);
        Frame(padlock, new Vector2(500f, 235f), false);
        Assert.Contains("tatica|padrao|*=50;20", File.ReadAllLines(file));

        // A new start reads the file afresh and puts the button where it was left.
        string copy = Path.Combine(folder, "next-start.txt");
        File.Copy(file, copy);
        button.style.translate = new StyleTranslate(new Translate(new Length(0f), new Length(0f)));
        Frame(new CadeadoDosBotoes(copy, _ => { }), new Vector2(10f, 10f), false);
        Assert.Equal(new Vector3(50f, 20f, 0f), button.resolvedStyle.translate);
    }
}
