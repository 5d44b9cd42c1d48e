/*
 * Immutable voice description; two instances compare equal when their name, culture and female
 * flag match.
 */
namespace Privenex.Speech.Tts;

public sealed record VoiceCandidate(string Name, string Culture, bool Female);
