/*
 * Five retirement row kinds from Heading, the default, through Result.
 */
namespace TrailApp.ViewModels;

public enum RetirementRowKind
{
    Heading = 0,
    Row = 1,
    Part = 2,
    Total = 3,
    Result = 4,
}
