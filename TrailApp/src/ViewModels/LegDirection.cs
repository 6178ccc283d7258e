/*
 * Leg direction: Outbound by default, otherwise Inbound.
 */
namespace TrailApp.ViewModels;

public enum LegDirection
{
    Outbound = 0,
    Inbound = 1,
}
