/*
 * One differing session slot: day index, slot index, game value, planned value.
 */
namespace TrainingAssistant;

internal readonly record struct SessionChange(int Day, int Slot, int From, int To);
