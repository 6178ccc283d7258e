/*
 * Split side: Debit, which is zero and the default, or Credit.
 */
namespace TrailApp.ViewModels;

public enum SplitSide
{
    Debit = 0,
    Credit = 1,
}
