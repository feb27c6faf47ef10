using BepInEx.Logging;
using SI.Translation;
using UnityEngine;

namespace TrainingAssistant.Tests;

public class TextsTests : IDisposable
{
    public TextsTests() => TrainingAssistantPlugin.Logger ??= new ManualLogSource("Training Assistant");

    // The game's language goes back to unset, so the texts of the tests after these are English.
    public void Dispose() => Language(null);

    // Texts looks at the game's language at most once a frame, so a change shows on the next one.
    private static void Language(string? name)
    {
        TranslationManager.CurrentLanguage = name!;
        Time.NextFrame();
    }

    [Theory]
    [InlineData("Portuguese_Portugal", "Cancelar")] // a spelling the file names
    [InlineData("Portuguese (Brazil)", "Cancelar")] // longer than the file's "Portuguese"
    [InlineData("Spanish", "Cancel")] // no file claims it
    public void The_file_is_picked_by_the_games_spelling_of_the_language(string language, string cancel)
    {
        Language(language);

        Assert.Equal(cancel, Texts.Of("Cancel"));
    }

    [Fact]
    public void A_key_the_translation_lacks_falls_back_to_English_and_placeholders_are_filled()
    {
        Language("Portuguese");
        Assert.Equal("3 lesionados", Texts.Of("Injured", 3));
        Assert.Equal("NoSuchKey", Texts.Of("NoSuchKey"));

        Language("Spanish");
        Assert.Equal("3 injured", Texts.Of("Injured", 3));
        Assert.Equal("Week of {0}:", Texts.Of("SummaryWeek"));
    }

    [Fact]
    public void A_session_is_found_by_its_name_in_the_games_language()
    {
        Language("Português");
        Assert.Equal("Penáltis", Texts.Session(108));
        Assert.Equal(108, Texts.SessionByName("\u200Bpenáltis "));
        Assert.Equal(106, Texts.SessionByName("Corners"));

        Language("English");
        Assert.Null(Texts.SessionByName("Penáltis"));
        Assert.Equal("Penalties", Texts.Session(108));
    }
}
