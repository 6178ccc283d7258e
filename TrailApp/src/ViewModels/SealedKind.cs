/*
 * Sealed state: None by default, otherwise Safe or Health.
 */
namespace TrailApp.ViewModels;

public enum SealedKind
{
    None = 0,
    Safe = 1,
    Health = 2,
}
