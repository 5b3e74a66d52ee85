namespace PririDex.Common.Objects.Delegates;

/// <summary>
/// Shared async handler delegate types.
/// </summary>
public delegate Task AsyncEventHandler<in TEventArgs>(object sender, TEventArgs e);
public delegate Task AsyncRefEventHandler<in TEventArgs>(object sender, TEventArgs e);
public delegate Task AsyncSingleEventHandler<in TEventArgs>(TEventArgs e);
