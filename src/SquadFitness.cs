/*
 * Immutable per-condition player counts, plus a derived tired flag.
 */
using FM.GamePlugin.CustomScraper;
using Il2CppFM.UI;
using static FM.GamePlugin.CustomScraper.ScraperOverrides;

namespace TrainingAssistant
{
    internal record SquadFitness(int Good,
                                 int Fair,
                                 int Poor,
                                 int VeryPoor,
                                 int Injured)
    {
        /// <summary>
        /// Injured and Fair are ignored: Poor 2 plus VeryPoor 1 reaches 3, so Tired.
        /// </summary>
        public bool Tired => Poor + VeryPoor >= 3;
    }
}
