/*
 * Declares a class whose only member, Execute, does nothing.
 */
namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// Calling Execute has no effect; its body is empty.
/// </summary>
public class _Imports { protected void Execute() { } }
