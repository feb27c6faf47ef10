namespace TrainingAssistant;

/// <summary>
/// One player's hidden personality attributes.
/// </summary>
internal record HiddenPersonality(
    int Adaptability, int Ambition, int Loyalty, int Pressure,
    int Professionalism, int Sportsmanship, int Temperament, int Controversy);
