/*
 * Immutable value pairing a cohesion level and value with its word.
 */
using FM.GamePlugin.CustomScraper;
using Il2CppFM.UI;
using static FM.GamePlugin.CustomScraper.ScraperOverrides;

namespace TrainingAssistant
{
    internal record TeamCohesion(int Level, int Value, string Word);
}
