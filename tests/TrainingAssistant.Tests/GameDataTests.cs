using BepInEx.Logging;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.Interop;
using TrainingAssistant;
using UnityEngine;
using Record = SI.Core.Record;

/// <summary>
/// A small data tree that a test lays out, and the frames in which the plug-in reads it: each frame the
/// clock moves on and GameData ticks, as the ticker drives it.
/// </summary>
internal static class DataTree
{
    static uint lastId = 5000;

    /// <summary>A new game: an empty tree, with the plug-in's log in place.</summary>
    public static BindingSubsystem Fresh()
    {
        GameSubsystems.Reset();
        TrainingAssistantPlugin.Logger ??= new ManualLogSource("test");
        return GameSubsystems.Get<BindingSubsystem>();
    }

    static uint Id(string name)
    {
        if (PropertyIdentifierSet.Instance.IdOf(name) is uint id) return id;
        PropertyIdentifierSet.Instance.Add(++lastId, name);
        return lastId;
    }

    static TypedValue Value(object value) => value switch
    {
        TypedValue typed => typed,
        string text => TypedValue.Create(text),
        int number => TypedValue.Create(number),
        bool flag => TypedValue.Create(flag),
        _ => throw new ArgumentException($"no value of {value}"),
    };

    public static Record Fields(params (string Name, object Value)[] fields)
    {
        var record = new Record();
        foreach (var (name, value) in fields) record[Id(name)] = Value(value);
        return record;
    }

    public static TypedValue Obj(params (string, object)[] fields) => TypedValue.Create(Fields(fields));

    /// <summary>A game object named by its id pairs, with its fields.</summary>
    public static TypedValue Ref((uint Id, int Value)[] ids, params (string, object)[] fields)
    {
        var pairs = new Il2CppSystem.Collections.Generic.List<InteropReference.Pair>();
        foreach (var (id, value) in ids) pairs.Add(new InteropReference.Pair(id, value));
        return TypedValue.Create(new InteropReference(pairs, Fields(fields)));
    }

    /// <summary>A game object whose person or team number is the given one.</summary>
    public static TypedValue Ref(int number, params (string, object)[] fields) => Ref(new[] { (1685218662u, number) }, fields);

    public static TypedValue List(params TypedValue[] items)
    {
        var list = new Il2CppSystem.Collections.Generic.List<TypedValue>();
        foreach (var item in items) list.Add(item);
        return TypedValue.Create(list);
    }

    /// <summary>Starts a read and runs frames until it answers; fails when it never does.</summary>
    public static T Run<T>(Action<Action<T>> read, int frames = 1200)
    {
        T answer = default!;
        bool came = false;
        read(value => { answer = value; came = true; });
        for (int i = 0; i < frames && !came; i++)
        {
            Time.NextFrame();
            GameData.Tick();
        }
        Assert.True(came, "the read never answered");
        return answer;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Time.NextFrame();
            GameData.Tick();
        }
    }
}

public class GameDataTests
{
    [Fact]
    public void NavigateGoesThroughFieldsAndListIndicesAndStopsAtWhatIsMissing()
    {
        DataTree.Fresh();
        var squad = DataTree.Obj(("Players", DataTree.List(
            DataTree.Obj(("Name", "Ann")), DataTree.Ref(7, ("Name", "Cy")), DataTree.Obj(("Name", "Bo")), TypedValue.Create(3))));

        Assert.Equal("Bo", GameData.Navigate(squad, "players.2.NAME")?.AsString());
        Assert.Null(GameData.Navigate(squad, "Players.4.Name"));
        Assert.Null(GameData.Navigate(squad, "Players.Name"));
        Assert.Null(GameData.Navigate(squad, "Coach.Name"));
        // The reference and the number are not records and are skipped.
        Assert.Equal(new[] { "Ann", "Bo" }, GameData.Records(GameData.Navigate(squad, "Players"))
            .Select(r => GameData.Field(r, "Name")?.AsString()));
    }
}
