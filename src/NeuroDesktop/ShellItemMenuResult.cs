/*
 * Immutable value record of three independent flags; record-struct equality compares all three by
 * value.
 */
namespace NeuroDesktop
{
    internal readonly record struct ShellItemMenuResult(bool Displayed, bool CustomActionSelected, bool CommandInvoked);
}
