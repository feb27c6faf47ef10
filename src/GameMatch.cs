/*
 * Immutable value holding one fixture: date, away flag, opponent, club and competition ids, venue
 * and league flag.
 */
using FM.GamePlugin.CustomScraper;
using Il2CppFM.UI;
using System;
using static FM.GamePlugin.CustomScraper.ScraperOverrides;

namespace TrainingAssistant
{
    /// <summary>
    /// Records compare by all fields; DateOnly keeps no kickoff time.
    /// </summary>
    internal record GameMatch(DateOnly Date,
                              bool Away,
                              string Opponent,
                              string ShortName,
                              long ClubId,
                              long CompetitionId,
                              string CompetitionShort,
                              string Venue,
                              bool League);
}
